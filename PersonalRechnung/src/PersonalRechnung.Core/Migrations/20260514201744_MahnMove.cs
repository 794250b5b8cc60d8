/*
 * Removes the MahnPolicies and MahnPolicyStufen tables from the schema. On rollback, Down rebuilds
 * them with their keys, cascading foreign key and unique indexes. The Designer partial's target
 * model has no entity for either table, so the EF Core model no longer maps them after Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <summary>
    /// Entfernt die Mahn-Regel-Tabellen
    /// (<c>MahnPolicies</c>, <c>MahnPolicyStufen</c>). In <c>Down</c> werden
    /// sie wieder angelegt, falls die Migration zurückgerollt werden soll.
    /// </summary>
    public partial class MahnMove : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The child table is dropped first because its foreign key references MahnPolicies,
            // and dropping the parent first would violate that constraint.
            migrationBuilder.DropTable(name: "MahnPolicyStufen");
            migrationBuilder.DropTable(name: "MahnPolicies");
        }

        /// <summary>
        /// Only the structure comes back; rows deleted by Up are not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The parent table is created before MahnPolicyStufen so that the foreign key has a
            // table to point at.
            migrationBuilder.CreateTable(
                name: "MahnPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Verzugszins = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Ist_Standard = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ArchiviertAm = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_MahnPolicies", x => x.Id));

            migrationBuilder.CreateTable(
                name: "MahnPolicyStufen",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MahnPolicyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Gebuehr = table.Column<long>(type: "bigint", nullable: false),
                    Stufe = table.Column<int>(type: "int", nullable: false),
                    TageNachFaelligkeit = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MahnPolicyStufen", x => x.Id);
                    // With cascade, deleting a MahnPolicies row also deletes all of its Stufen
                    // rows.
                    table.ForeignKey(
                        name: "FK_MahnPolicyStufen_MahnPolicies_MahnPolicyId",
                        column: x => x.MahnPolicyId,
                        principalTable: "MahnPolicies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Names must be distinct. The nvarchar(450) type keeps the column within SQL Server's
            // index key size limit.
            migrationBuilder.CreateIndex(
                name: "IX_MahnPolicies_Name",
                table: "MahnPolicies",
                column: "Name",
                unique: true);

            // Each Stufe number is allowed once per policy: one policy may have Stufe 1 and 2, but
            // not two rows with Stufe 1.
            migrationBuilder.CreateIndex(
                name: "IX_MahnPolicyStufen_MahnPolicyId_Stufe",
                table: "MahnPolicyStufen",
                columns: new[] { "MahnPolicyId", "Stufe" },
                unique: true);
        }
    }
}
