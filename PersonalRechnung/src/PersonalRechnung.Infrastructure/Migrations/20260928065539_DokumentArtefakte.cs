/*
 * Adds the DokumentArtefakte table with its indexes to the SQL Server schema in Up, and removes it
 * again in Down. BuildTargetModel in the other half of this partial class describes the whole
 * model as it stands after Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class DokumentArtefakte : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign key constraints are declared, so BelegId, KundeId and VorlageId are plain
            // nullable values that are not checked or cascaded against other tables. Sha256 at 64
            // characters fits a hex-encoded SHA-256 digest.
            migrationBuilder.CreateTable(
                name: "DokumentArtefakte",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Typ = table.Column<int>(type: "int", nullable: false),
                    Belegnummer = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    BelegId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    KundeId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Kundenname = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "datetime2", nullable: false),
                    VorlageId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    VorlagenName = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: true),
                    Dateiname = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    RelativerPfad = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    XmlRelativerPfad = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ERechnungProfil = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Sha256 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ByteGroesse = table.Column<long>(type: "bigint", nullable: false),
                    ExportPfade = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database default. The model marks it ValueGeneratedOnAdd, so EF
                    // Core supplies the Guid before insert.
                    table.PrimaryKey("PK_DokumentArtefakte", x => x.Id);
                });

            // This index is not unique, so several artifacts may share the same ErstelltAm value.
            migrationBuilder.CreateIndex(
                name: "IX_DokumentArtefakte_ErstelltAm",
                table: "DokumentArtefakte",
                column: "ErstelltAm");

            // Sha256 is nullable and its index is not unique, so rows with identical hashes can
            // coexist.
            migrationBuilder.CreateIndex(
                name: "IX_DokumentArtefakte_Sha256",
                table: "DokumentArtefakte",
                column: "Sha256");

            // Typ leads, so this index serves filters on Typ alone or on Typ plus Belegnummer.
            // Belegnummer at nvarchar(450) stays within SQL Server's 900-byte index key limit (450
            // × 2 bytes).
            migrationBuilder.CreateIndex(
                name: "IX_DokumentArtefakte_Typ_Belegnummer",
                table: "DokumentArtefakte",
                columns: new[] { "Typ", "Belegnummer" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored artifact row together with its three
            // indexes.
            migrationBuilder.DropTable(
                name: "DokumentArtefakte");
        }
    }
}
