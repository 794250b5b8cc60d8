/*
 * Reverts the initial database schema by removing the foreign key from Kontakte to Kunden and then
 * dropping eleven tables in a fixed order.
 */
namespace PersonalRechnung.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

public partial class InitialCreate : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This key must go first because Kunden is dropped before Kontakte, and a table cannot be
        // dropped while another table's foreign key still references it.
        migrationBuilder.DropForeignKey("FK_Kontakte_Kunden_KundeId", "Kontakte");
        migrationBuilder.DropTable("Mahnungen");
        migrationBuilder.DropTable("NummernReservierungen");
        migrationBuilder.DropTable("Positionen");
        migrationBuilder.DropTable("RechnungsNummern");
        migrationBuilder.DropTable("ZahlungsZuordnungen");
        migrationBuilder.DropTable("Artikel");
        migrationBuilder.DropTable("Rechnungen");
        migrationBuilder.DropTable("Zahlungen");
        migrationBuilder.DropTable("Konten");
        migrationBuilder.DropTable("Kunden");
        // Kontakte is dropped last, after Kunden, which works only because its key to Kunden was
        // removed at the start.
        migrationBuilder.DropTable("Kontakte");
    }
}
