/*
 * Removes the IBAN column from the Zahlungen table on upgrade and puts it back as a required text
 * column on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class BankISNl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing IBAN values on payment rows are lost here.
            migrationBuilder.DropColumn(
                name: "IBAN",
                table: "Zahlungen");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows get the supplied default rather
            // than their earlier values.
            migrationBuilder.AddColumn<string>(
                name: "IBAN",
                table: "Zahlungen",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");
        }
    }
}
