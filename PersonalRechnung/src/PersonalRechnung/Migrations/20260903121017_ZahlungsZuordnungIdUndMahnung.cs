/*
 * Moves ZahlungsZuordnungen from a composite key on ZahlungId and RechnungId to its own Guid Id
 * key, adds an optional link from each row to a Mahnung, and adds a nullable VerzugszinsBetrag
 * column to Mahnungen. Up clears the old key and index, adds and fills the new columns, then
 * builds the new key, indexes and foreign key. Down undoes these steps in dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    public partial class ZahlungsZuordnungIdUndMahnung : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old key is dropped first so the new key can reuse the name
            // PK_ZahlungsZuordnungen.
            migrationBuilder.DropPrimaryKey(
                name: "PK_ZahlungsZuordnungen",
                table: "ZahlungsZuordnungen");

            // This index is replaced below by the composite index on RechnungId and MahnungId.
            migrationBuilder.DropIndex(
                name: "IX_ZahlungsZuordnungen_RechnungId",
                table: "ZahlungsZuordnungen");

            // The default only lets a non-nullable column be added to existing rows; the next
            // statement overwrites it.
            migrationBuilder.AddColumn<Guid>(
                name: "Id",
                table: "ZahlungsZuordnungen",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Gives each existing row a distinct value, so it must run before AddPrimaryKey or
            // that key would fail on duplicate Id values.
            migrationBuilder.Sql("UPDATE [ZahlungsZuordnungen] SET [Id] = NEWID()");

            // Nullable, so existing rows stay without a Mahnung.
            migrationBuilder.AddColumn<Guid>(
                name: "MahnungId",
                table: "ZahlungsZuordnungen",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "VerzugszinsBetrag",
                table: "Mahnungen",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddPrimaryKey(
                name: "PK_ZahlungsZuordnungen",
                table: "ZahlungsZuordnungen",
                column: "Id");

            migrationBuilder.CreateIndex(
                name: "IX_ZahlungsZuordnungen_MahnungId",
                table: "ZahlungsZuordnungen",
                column: "MahnungId");

            migrationBuilder.CreateIndex(
                name: "IX_ZahlungsZuordnungen_RechnungId_MahnungId",
                table: "ZahlungsZuordnungen",
                columns: new[] { "RechnungId", "MahnungId" });

            migrationBuilder.CreateIndex(
                name: "IX_ZahlungsZuordnungen_ZahlungId",
                table: "ZahlungsZuordnungen",
                column: "ZahlungId");

            // No delete action is set here; the model marks this link ClientCascade, so EF handles
            // dependents in its change tracker, not the database.
            migrationBuilder.AddForeignKey(
                name: "FK_ZahlungsZuordnungen_Mahnungen_MahnungId",
                table: "ZahlungsZuordnungen",
                column: "MahnungId",
                principalTable: "Mahnungen",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before MahnungId, which this constraint depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_ZahlungsZuordnungen_Mahnungen_MahnungId",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ZahlungsZuordnungen",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropIndex(
                name: "IX_ZahlungsZuordnungen_MahnungId",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropIndex(
                name: "IX_ZahlungsZuordnungen_RechnungId_MahnungId",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropIndex(
                name: "IX_ZahlungsZuordnungen_ZahlungId",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropColumn(
                name: "Id",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropColumn(
                name: "MahnungId",
                table: "ZahlungsZuordnungen");

            migrationBuilder.DropColumn(
                name: "VerzugszinsBetrag",
                table: "Mahnungen");

            // Fails if the table holds two rows with the same ZahlungId and RechnungId, which the
            // Id key allowed.
            migrationBuilder.AddPrimaryKey(
                name: "PK_ZahlungsZuordnungen",
                table: "ZahlungsZuordnungen",
                columns: new[] { "ZahlungId", "RechnungId" });

            migrationBuilder.CreateIndex(
                name: "IX_ZahlungsZuordnungen_RechnungId",
                table: "ZahlungsZuordnungen",
                column: "RechnungId");
        }
    }
}
