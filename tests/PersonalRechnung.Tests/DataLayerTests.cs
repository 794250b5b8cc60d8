/*
 * These tests exercise the SQLite data layer in a new temporary data folder, which the constructor
 * selects through the data-folder environment variable and Dispose restores and deletes. The
 * upgrade tests check that an empty folder gets the full schema with every migration applied. They
 * also check that a dropped column is detected, restored and backed up, and that a following run
 * reports the database as current. The seed test fills demo data through the real services and
 * then re-saves every invoice so that the totals check runs over all of them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Services;

namespace PersonalRechnung.Tests;

/// <summary>Datenbank auf SQLite in einem frischen Datenordner, so wie der Start sie anlegt und anhebt.</summary>
[Collection("Datenordner")]
public sealed class DataLayerTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("pr-data-").FullName;
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly DatabaseProviderSettingsService _settings = new();
    private readonly RechnungDbContextFactory _factory;

    public DataLayerTests()
    {
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);
        // The factory is created only after the variable points at the temporary folder.
        _factory = new RechnungDbContextFactory(_settings);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        // Pools are cleared first because an open SQLite connection would keep the database file
        // locked and make the delete fail.
        Directory.Delete(_ordner, recursive: true);
    }

    [Fact]
    public async Task Upgrade_on_an_empty_folder_creates_the_schema_and_then_reports_it_current()
    {
        var upgrade = new DatabaseUpgradeService(_factory, _settings);

        // On an empty folder the first run reports NeuAngelegt, and the database file lies
        // directly in the data folder under the settings service's file name.
        var erster = await upgrade.UpgradeAsync();
        Assert.True(erster.Erfolgreich, erster.Fehler);
        Assert.Equal(DatabaseUpgradeKind.NeuAngelegt, erster.Plan.Art);
        Assert.Equal(Path.Combine(_ordner, DatabaseProviderSettingsService.SqliteFileName), erster.Plan.DatenbankPfad);

        await using (var db = _factory.CreateDbContext())
        {
            // All 14 migrations must be recorded as applied, and a new database starts with no
            // document templates.
            Assert.Equal(14, db.Database.GetMigrations().Count());
            Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
            Assert.Equal(0, await db.DokumentVorlagen.CountAsync());
        }

        // Running the upgrade again on the schema it just created reports Aktuell.
        var zweiter = await upgrade.UpgradeAsync();
        Assert.Equal(DatabaseUpgradeKind.Aktuell, zweiter.Plan.Art);
    }

    [Fact]
    public async Task Upgrade_restores_a_dropped_column_and_keeps_a_backup()
    {
        var upgrade = new DatabaseUpgradeService(_factory, _settings);
        await upgrade.UpgradeAsync();
        await using (var db = _factory.CreateDbContext())
        {
            // Dropping a column imitates a database that has drifted from the model. The next
            // upgrade must list it as "Table.Column", add it back, mark the migrations as baseline
            // and write a backup.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Rechnungen DROP COLUMN SteuerAufschluesselungJson");
        }

        var ergebnis = await upgrade.UpgradeAsync();

        Assert.True(ergebnis.Erfolgreich, ergebnis.Fehler);
        Assert.Equal(DatabaseUpgradeKind.AusgerichtetUndBaseline, ergebnis.Plan.Art);
        Assert.Contains("Rechnungen.SteuerAufschluesselungJson", ergebnis.Plan.Delta.FehlendeSpalten);
        Assert.True(File.Exists(ergebnis.Sicherung));
        await using (var db = _factory.CreateDbContext())
        {
            var spalten = await db.Database
                .SqlQueryRaw<string>("SELECT name AS Value FROM pragma_table_info('Rechnungen')").ToListAsync();
            Assert.Contains("SteuerAufschluesselungJson", spalten);
        }
        // After the repair, a third run finds nothing to change.
        Assert.Equal(DatabaseUpgradeKind.Aktuell, (await upgrade.UpgradeAsync()).Plan.Art);
    }

    [Fact]
    public async Task Demo_seed_fills_customers_articles_and_invoices_that_pass_the_totals_guard()
    {
        // Registrierung wie in App.cs.
        var services = new ServiceCollection();
        services.AddSingleton<IDatabaseProviderSettingsService>(_settings);
        services.AddSingleton(_factory);
        // Each resolution of the context creates a new one from the shared factory.
        services.AddTransient(sp => sp.GetRequiredService<RechnungDbContextFactory>().CreateDbContext(Array.Empty<string>()));
        services.AddTransient<IKundenService, KundenDbService>();
        services.AddTransient<IArtikelService, ArtikelService>();
        services.AddTransient<IKontoService, KontoService>();
        services.AddTransient<IRechnungService, RechnungService>();
        services.AddTransient<IRechnungsSaldoService, RechnungsSaldoService>();
        services.AddSingleton<EigeneDatenStorageService>();
        services.AddTransient<IDemoDataService, DemoDataService>();
        using var provider = services.BuildServiceProvider();

        await provider.GetRequiredService<IDemoDataService>().SeedAsync();

        await using var db = _factory.CreateDbContext();
        // The seed yields exactly 240 customers, 200 articles and 280 invoices. IgnoreQueryFilters
        // counts invoices that a global query filter would otherwise hide, and cancelled ones are
        // exempt from the positive-gross check.
        Assert.Equal(240, await db.Kunden.CountAsync());
        Assert.Equal(200, await db.Artikel.CountAsync());
        var rechnungen = await db.Rechnungen.IgnoreQueryFilters().ToListAsync();
        Assert.Equal(280, rechnungen.Count);
        Assert.All(rechnungen.Where(r => r.Status != RechnungsStatus.Storniert),
            r => Assert.True(r.SummeBrutto.Cents > 0, r.Rechnungsnummer));
        // Erneut speichern: der Summen-Wächter prüft jede geänderte Rechnung.
        rechnungen.ForEach(r => db.Entry(r).State = EntityState.Modified);
        // The test passes only if this save raises no exception for any of the 280 invoices.
        await db.SaveChangesAsync();
    }
}
