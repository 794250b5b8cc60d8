/*
 * These tests cover backup export and import and the update check, each against a new temporary
 * data folder. The folder is set through the data-folder environment variable, and the app's own
 * service container is built by invoking the private static App.ConfigureServices through
 * reflection. The constructor creates the schema before any test runs, and Dispose undoes the
 * setup in reverse: it disposes the container, releases pooled SQLite connections, restores the
 * variable and deletes the folder. The update test serves a feed over HTTP on loopback, so no
 * outside network is needed.
 */
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Sicherung;

namespace PersonalRechnung.Tests;

/// <summary>
/// Tests in this collection run one after another because each one rewrites the process-wide
/// data-folder environment variable.
/// </summary>
[CollectionDefinition(nameof(BackupUpdateTests), DisableParallelization = true)]
public class BackupUpdateTestsCollection { }

/// <summary>Datensicherung (Export/Import) und Update-Prüfung, auf einem frischen Datenordner.</summary>
[Collection(nameof(BackupUpdateTests))]
public sealed class BackupUpdateTests : IDisposable
{
    /// <summary>
    /// This is the value from before the test, which Dispose puts back. If it was null, setting it
    /// back removes the variable again.
    /// </summary>
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-backup-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _sp;

    public BackupUpdateTests()
    {
        Directory.CreateDirectory(_ordner);
        // The variable is set before the container is built and before the schema is created, so
        // both see this folder.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);

        // App.ConfigureServices, wie der Start es aufruft.
        _sp = (ServiceProvider)typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        using var db = Db();
        // EnsureCreated builds the tables straight from the model without running migrations, so
        // every test starts on an empty but complete schema.
        db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _sp.Dispose();
        // Pooled SQLite connections keep the database file open. Clearing them lets the folder be
        // deleted, and an IOException that still occurs is ignored so cleanup cannot fail a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        try { Directory.Delete(_ordner, true); } catch (IOException) { }
    }

    private RechnungDbContext Db() => _sp.GetRequiredService<RechnungDbContextFactory>().CreateDbContext();

    private void LegeKundeMitRechnungAn()
    {
        using var db = Db();
        var kunde = new Kunde { Kundennummer = "K-1", Name = "Müller GmbH", Kontakte = [new Kontakt { Vorname = "Anna", Nachname = "Müller" }] };
        var rechnung = new Rechnung
        {
            Rechnungsnummer = "R-2026-1", Datum = new DateOnly(2026, 3, 1), Kunde = kunde, Kundenname = kunde.Name,
            Status = RechnungsStatus.Offen,
            Positionen = [new Position { Bezeichnung = "Beratung", Menge = 2, EinzelNetto = new Money(5000), Steuersatz = SteuerKategorie.Normal }],
        };
        // wie RechnungService.FriereSummenEin
        rechnung.SummeNetto = rechnung.Netto;
        rechnung.SummeSteuer = rechnung.Steuer;
        rechnung.SummeBrutto = rechnung.Brutto;
        rechnung.SteuerAufschluesselungJson = Steueraufschluesselung.Serialisiere(Steueraufschluesselung.Berechne(rechnung));
        db.Add(rechnung);
        db.SaveChanges();
        // The link is set only after the first save, since two new rows that point at each other
        // cannot be inserted in a single save.
        kunde.Ansprechpartner = kunde.Kontakte[0]; // Kunde und Kontakt verweisen aufeinander
        db.SaveChanges();
    }

    [Fact]
    public async Task Export_then_import_brings_changed_and_deleted_rows_back_and_keeps_a_safety_copy()
    {
        LegeKundeMitRechnungAn();
        var sicherung = _sp.GetRequiredService<IDatenSicherungService>();
        var datei = Path.Combine(_ordner, "sicherung.json");
        await sicherung.ExportiereAsync(datei);

        // After the export the customer's name is changed and every position is deleted, so the
        // import has to restore both an updated row and removed rows.
        using (var db = Db())
        {
            (await db.Kunden.SingleAsync()).Name = "Geändert";
            db.Positionen.RemoveRange(db.Positionen);
            await db.SaveChangesAsync();
        }

        var ergebnis = await sicherung.ImportiereAsync(datei);

        using (var db = Db())
        {
            var kunde = await db.Kunden.Include(k => k.Ansprechpartner).SingleAsync();
            Assert.Equal("Müller GmbH", kunde.Name);
            Assert.Equal("Anna", kunde.Ansprechpartner?.Vorname);
            var rechnung = await db.Rechnungen.Include(r => r.Positionen).SingleAsync();
            Assert.Equal("Beratung", Assert.Single(rechnung.Positionen).Bezeichnung);
            Assert.Equal(11900, rechnung.SummeBrutto.Cents);
        }
        // The import reports the path of a copy of the data taken before it overwrote them, and
        // that file must exist.
        Assert.True(File.Exists(ergebnis.Sicherungskopie));
    }

    [Fact]
    public async Task A_file_that_is_no_backup_is_refused_and_the_data_stay()
    {
        LegeKundeMitRechnungAn();
        var datei = Path.Combine(_ordner, "fremd.json");
        // This is valid JSON with a Kunden array but without whatever marks a real backup. The
        // import must throw InvalidDataException and leave the one customer and one invoice
        // untouched.
        await File.WriteAllTextAsync(datei, """{"Kunden":[]}""");

        await Assert.ThrowsAsync<InvalidDataException>(() => _sp.GetRequiredService<IDatenSicherungService>().ImportiereAsync(datei));

        using var db = Db();
        Assert.Equal(1, await db.Kunden.CountAsync());
        Assert.Equal(1, await db.Rechnungen.CountAsync());
    }

    [Theory]
    [InlineData("99.0.0", true)]
    [InlineData(null, false)] // die laufende Version
    public async Task Simulated_feed_on_loopback_reports_a_newer_version_only(string? feedVersion, bool erwartet)
    {
        // In the null case the feed announces the running version itself, so no update is
        // expected, although the reported version still equals the feed's.
        feedVersion ??= new AppVersionService().GetVersionInfo().AppVersion;
        // Binding to port 0 lets the system pick a free port. The listener is stopped right away
        // so the HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The background task answers exactly one request with the feed JSON and then closes the
        // response.
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes(
                $$"""{"version":"{{feedVersion}}","notes":"","downloadUrl":"","erstelltAm":"2026-01-01"}""");
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });

        // Die Einstellung im Datenordner zeigt auf diesen Rechner.
        await File.WriteAllTextAsync(AppUpdateConfigService.GetConfigPath(),
            $$"""{"Enabled":true,"SourceType":"Simuliert","FeedUrl":"http://127.0.0.1:{{port}}/feed.json"}""");

        var status = await _sp.GetRequiredService<IAppUpdateService>().CheckForUpdatesAsync();

        Assert.Equal(erwartet, status.IsUpdateAvailable);
        Assert.Equal(feedVersion, status.Version);
    }
}
