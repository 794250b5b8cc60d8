using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PersonalRechnung.Data.RechnungDbContext))]
    [Migration("20260503154841_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        // Nie ausgeführt: der Start legt das Schema mit EnsureCreated an (DatabaseUpgradeService).
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
