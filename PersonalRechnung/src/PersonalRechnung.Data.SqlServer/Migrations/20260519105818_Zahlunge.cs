/*
 * Adds the required ErlaubteZahlungsarten text column to the Konten table when applied; Down drops
 * it to restore the earlier schema.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class Zahlunge : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so the default value fills it in for rows already in
            // Konten.
            migrationBuilder.AddColumn<string>(
                name: "ErlaubteZahlungsarten",
                table: "Konten",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values it held.
            migrationBuilder.DropColumn(
                name: "ErlaubteZahlungsarten",
                table: "Konten");
        }
    }
}
