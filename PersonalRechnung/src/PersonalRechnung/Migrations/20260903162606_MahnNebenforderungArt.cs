/*
 * Adds a nullable int column MahnPostenArt to ZahlungsZuordnungen on upgrade and drops it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class MahnNebenforderungArt : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows receive null instead of needing a default.
            migrationBuilder.AddColumn<int>(
                name: "MahnPostenArt",
                table: "ZahlungsZuordnungen",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "MahnPostenArt",
                table: "ZahlungsZuordnungen");
        }
    }
}
