/*
 * Moves the schema forward and back for the document template library: Up adds the
 * DokumentVorlagen table and its indexes, and gives Artikel and Kunden unique indexes on their
 * numbers that skip empty values. Down undoes those steps in reverse, restoring the unfiltered
 * Kundennummer index and the nvarchar(max) Artikel column.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class VorlagenBibliothek : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existing index is dropped so it can be rebuilt below with a filter; an index
            // definition cannot be changed in place.
            migrationBuilder.DropIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden");

            // SQL Server cannot use an nvarchar(max) column as an index key, so Nummer is narrowed
            // to 450 characters (900 bytes) before IX_Artikel_Nummer is created.
            migrationBuilder.AlterColumn<string>(
                name: "Nummer",
                table: "Artikel",
                type: "nvarchar(450)",
                maxLength: 450,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // Name is capped at 450 characters so it can carry the unique index, and Pfad allows
            // up to 1000; Beschreibung and FixierteWerteJson are the only nullable columns.
            migrationBuilder.CreateTable(
                name: "DokumentVorlagen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    Beschreibung = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Pfad = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    Typ = table.Column<int>(type: "int", nullable: false),
                    Format = table.Column<int>(type: "int", nullable: false),
                    IstFixiert = table.Column<bool>(type: "bit", nullable: false),
                    IstGueltig = table.Column<bool>(type: "bit", nullable: false),
                    IstWerkseinstellung = table.Column<bool>(type: "bit", nullable: false),
                    FixierteWerteJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ErstelltAm = table.Column<DateTime>(type: "datetime2", nullable: false),
                    GeaendertAm = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_DokumentVorlagen", x => x.Id));

            // The filter keeps empty strings out of the index, so many Kunden may have
            // Kundennummer '' while two with 'K-1' would still clash.
            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden",
                column: "Kundennummer",
                unique: true,
                filter: "[Kundennummer] <> ''");

            migrationBuilder.CreateIndex(
                name: "IX_Artikel_Nummer",
                table: "Artikel",
                column: "Nummer",
                unique: true,
                filter: "[Nummer] <> ''");

            migrationBuilder.CreateIndex(
                name: "IX_DokumentVorlagen_Name",
                table: "DokumentVorlagen",
                column: "Name",
                unique: true);

            // This composite index covers lookups by Typ combined with IstGueltig.
            migrationBuilder.CreateIndex(
                name: "IX_DokumentVorlagen_Typ_IstGueltig",
                table: "DokumentVorlagen",
                columns: new[] { "Typ", "IstGueltig" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DokumentVorlagen");

            migrationBuilder.DropIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden");

            // The index must go before the column is widened back, because an nvarchar(max) column
            // cannot stay an index key.
            migrationBuilder.DropIndex(
                name: "IX_Artikel_Nummer",
                table: "Artikel");

            migrationBuilder.AlterColumn<string>(
                name: "Nummer",
                table: "Artikel",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldMaxLength: 450);

            // This rebuilds the index without the empty-string filter, as it was before Up ran.
            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden",
                column: "Kundennummer",
                unique: true);
        }
    }
}
