/*
 * Adds five columns to Rechnungen and one to Kunden, and Down drops the same six. Four are
 * non-null bigint sums, one is a nullable nvarchar(max) JSON text column, and IstAnker is a
 * non-null bit. EF Core's migration runner calls Up or Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class SummenUndSteueraufschluesselung : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in Rechnungen simply get NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "SteuerAufschluesselungJson",
                table: "Rechnungen",
                type: "nvarchar(max)",
                nullable: true);

            // A non-null column added to a table that already has rows needs a default. Every
            // existing invoice therefore reads 0 here, and in the three sum columns below.
            migrationBuilder.AddColumn<long>(
                name: "SummeBezahlt",
                table: "Rechnungen",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "SummeBrutto",
                table: "Rechnungen",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "SummeNetto",
                table: "Rechnungen",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "SummeSteuer",
                table: "Rechnungen",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Existing customers get false, because the column is non-null.
            migrationBuilder.AddColumn<bool>(
                name: "IstAnker",
                table: "Kunden",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards their stored values. Running Up again recreates them
            // with the defaults above, not with the old data.
            migrationBuilder.DropColumn(
                name: "SteuerAufschluesselungJson",
                table: "Rechnungen");

            migrationBuilder.DropColumn(
                name: "SummeBezahlt",
                table: "Rechnungen");

            migrationBuilder.DropColumn(
                name: "SummeBrutto",
                table: "Rechnungen");

            migrationBuilder.DropColumn(
                name: "SummeNetto",
                table: "Rechnungen");

            migrationBuilder.DropColumn(
                name: "SummeSteuer",
                table: "Rechnungen");

            migrationBuilder.DropColumn(
                name: "IstAnker",
                table: "Kunden");
        }
    }
}
