using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.Services.Licensing;
using PersonalRechnung.ViewModels;
using PersonalRechnung.Views;

namespace PersonalRechnung.Tests;

/// <summary>Firmendaten, Vorlagen, About/Lizenz, Dev-Werkzeuge und Stammdaten-Dialoge: die View-Models, wie App.cs sie erzeugt, auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class SettingsScreensTests : IDisposable
{
    /// <summary>
    /// Stores the previous data-folder variable so Dispose can restore it. The "Datenordner"
    /// collection keeps tests that change this process-wide variable from running in parallel.
    /// </summary>
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-screens3-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _sp;

    public SettingsScreensTests()
    {
        Directory.CreateDirectory(_ordner);
        // Set before the provider is built and the schema is created, so every service in this
        // test works against the fresh folder.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);

        // App.ConfigureServices, wie der Start es aufruft (setzt auch PdfExportServiceProvider.Current).
        _sp = (ServiceProvider)typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        // Creates the schema in the empty database, so each test starts with empty tables.
        using var db = Db();
        db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        // The provider is disposed first and the SQLite pools cleared after it. Otherwise pooled
        // connections could still hold the database file open and the folder delete would fail.
        _sp.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        // A folder that is still locked is left behind rather than failing the test.
        try { Directory.Delete(_ordner, true); } catch (IOException) { }
    }

    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();
    private RechnungDbContext Db() => Get<RechnungDbContext>();

    private static async Task BisAsync(Func<bool> bedingung)
    {
        // Polls up to 250 × 20 ms, about 5 s. The final assert turns a timeout into a test
        // failure.
        for (var i = 0; i < 250 && !bedingung(); i++) await Task.Delay(20);
        Assert.True(bedingung());
    }

    /// <summary>Eine Rechnung aus der Frei-Edition: ein Name, keine Kundenzeile (der Fremdschlüssel lässt das sonst nicht zu).</summary>
    private async Task RechnungOhneKundeAsync()
    {
        using var db = Db();
        await db.Database.OpenConnectionAsync();
        await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = OFF");
        var r = new Rechnung
        {
            Rechnungsnummer = "R-1", Kundenname = "Bäckerei Huber", Datum = DateOnly.FromDateTime(DateTime.Today), Status = RechnungsStatus.Offen,
            Rechnungsadresse = new Adresse { Plz = "80331", Ort = "München" },
            Positionen = [new Position { Bezeichnung = "Brötchen", Menge = 10, Einheit = "Stk", EinzelNetto = Money.FromDecimal(1m), Steuersatz = SteuerKategorie.Normal }]
        };
        (r.SummeNetto, r.SummeSteuer, r.SummeBrutto) = (r.Netto, r.Steuer, r.Brutto);
        r.SteuerAufschluesselungJson = Steueraufschluesselung.Serialisiere(Steueraufschluesselung.Berechne(r));
        db.Rechnungen.Add(r);
        await db.SaveChangesAsync();
    }

    private async Task DoppelteKundenAsync()
    {
        var kunden = Get<IKundenService>();
        // The names differ only in letter case, so duplicate detection has to group them. Each
        // still gets its own customer number.
        foreach (var name in new[] { "Delta GmbH", "DELTA GmbH" })
        {
            await kunden.CreateAsync(new Kunde
            {
                Name = name, Kundennummer = await kunden.GetNextKundennummerAsync(),
                Postadresse = new Adresse { Strasse = "Hauptstr.", Hausnummer = "1", Plz = "10115", Ort = "Berlin" }
            });
        }
    }

    [Fact]
    public async Task Firmendaten_Gespeichert_WiederGelesen_UndImRechnungsPdf()
    {
        // Die eingebettete Vorlagen-Seite lädt im Hintergrund; abwarten, damit nichts über das Testende hinaus läuft.
        var vm = Get<EigeneDatenViewModel>();
        await BisAsync(() => vm.Vorlagen.Auswahl.Count > 0);
        await vm.LoadEigeneDatenAsyncCommand.ExecuteAsync(null);
        vm.EigeneDaten.Name = "Neue Firma Lange KG";
        vm.EigeneDaten.Adresse.Ort = "Passau";
        // Editing must mark the page dirty, and saving must clear the flag again.
        Assert.True(vm.IsDirty);
        await vm.SaveEigeneDatenAsyncCommand.ExecuteAsync(null);
        Assert.False(vm.IsDirty);

        // Reads the data back through a second view model, so the assertions check what Load
        // returns after Save.
        var neu = Get<EigeneDatenViewModel>();
        await BisAsync(() => neu.Vorlagen.Auswahl.Count > 0);
        await neu.LoadEigeneDatenAsyncCommand.ExecuteAsync(null);
        Assert.Equal("Neue Firma Lange KG", neu.EigeneDaten.Name);
        Assert.Equal("Passau", neu.EigeneDaten.Adresse.Ort);

        // Die Rechnung druckt mit den gespeicherten Firmendaten.
        var rechnung = new Rechnung
        {
            Rechnungsnummer = "R-9", Datum = DateOnly.FromDateTime(DateTime.Today), Kundenname = "Beispiel AG", Status = RechnungsStatus.Offen,
            Positionen = [new Position { Bezeichnung = "Beratung", Menge = 1, Einheit = "Std", EinzelNetto = 100m, Steuersatz = SteuerKategorie.Normal }]
        };
        // Renders with the company data loaded from storage, so the PDF can only contain the name
        // if it was persisted.
        var pdf = (await new PdfInvoiceRenderService().RenderInvoicePdfAsync(rechnung, await Get<EigeneDatenStorageService>().LoadAsync())).PdfBytes!;
        using var dokument = UglyToad.PdfPig.PdfDocument.Open(pdf);
        Assert.Contains("Neue Firma Lange KG", string.Join(" ", dokument.GetPages().Select(s => s.Text)));
    }

    [Fact]
    public async Task Vorlage_Importiert_UndFuerRechnungGewaehlt()
    {
        var vm = Get<VorlagenViewModel>();
        // Waits for either a list or an error, so a failed load shows up as a message instead of a
        // timeout.
        await BisAsync(() => vm.Auswahl.Count > 0 || vm.FehlerMeldung is not null);
        Assert.Null(vm.FehlerMeldung);

        // The file name without its extension is the candidate name looked up further down. The
        // copied factory template gives a known valid file to import.
        var datei = Path.Combine(_ordner, "Rechnung_KU_DE_Eigene_v1.docx");
        using (var quelle = typeof(VorlagenViewModel).Assembly.GetManifestResourceStream("PersonalRechnung.Printing.Werksvorlagen.Rechnung_KU_DE_Standard_v1.docx")!)
        using (var ziel = File.Create(datei)) quelle.CopyTo(ziel);
        // Was ImportierenCommand nach der Dateiauswahl tut (der Dateidialog braucht ein Hauptfenster).
        await (Task)typeof(VorlagenViewModel).GetMethod("PruefeDateiAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [datei, true])!;
        Assert.Null(vm.FehlerMeldung);

        var zeile = vm.Auswahl.Single(z => z.Typ == DocumentKind.Rechnung);
        var eigene = zeile.Kandidaten.Single(k => k.Name == "Rechnung_KU_DE_Eigene_v1");
        // Setting the selection saves it in the background. The status text is the only signal
        // that the save finished.
        zeile.Ausgewaehlt = eigene;
        await BisAsync(() => vm.StatusMeldung == AppText.Format("Ui_Vorlagen_Status_SelectionSaved", "Rechnung"));

        // Queried for the same regime the selection row was stored under.
        var gewaehlt = await Get<IVorlagenBibliothekService>().GetAusgewaehlteAsync(DocumentKind.Rechnung, TaxRegime.Kleinunternehmer);
        Assert.Equal(eigene.Id, gewaehlt?.Id);
    }

    [Fact]
    public async Task Lizenz_MitFalscherSignatur_WirdMitMeldungAbgewiesen_EditionBleibt()
    {
        var vm = Get<AboutViewModel>();
        var jetzt = DateTimeOffset.UtcNow;
        // Only the signature is wrong here. Its bytes were never produced by signing this payload,
        // so activation must be rejected.
        var dokument = new LicenseDocument("L-1", new LicensedUser("Test", "U-1", EmailHash: "h"),
            jetzt.AddDays(-2), jetzt.AddDays(-1), jetzt.AddYears(1), "Basis", [], jetzt, "Test");
        vm.LicenseKeyInput = JsonSerializer.Serialize(new SignedLicenseEnvelope(
            Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dokument))),
            Convert.ToBase64String(new byte[256])));

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.False(vm.IsLicensed);
        Assert.False(string.IsNullOrWhiteSpace(vm.ActivationMessage));
        Assert.Equal(vm.LicenseStatusText, vm.ActivationMessage);
        // A rejected key must leave the edition and its displayed name as they were before
        // activation.
        Assert.Equal(AppEdition.Pro, Get<IAppFeatureStateService>().Edition);
        Assert.Equal(AppEditionInfo.DisplayName(AppEdition.Pro), vm.EditionName);
    }

    [Fact]
    public async Task Dev_ZuruecksetzenUndDemoSeed_FuellenDieDatenbank()
    {
        var vm = Get<DevViewModel>();
        // Seed, reset, seed checks that seeding still works on a database that was emptied by
        // reset. The status message is shown if the first seed produced nothing.
        await vm.SeedDatabaseCommand.ExecuteAsync(null);
        using (var db = Db()) Assert.True(await db.Rechnungen.CountAsync() > 0, vm.DevStatusMessage);

        await vm.ResetDatabaseCommand.ExecuteAsync(null);
        using (var db = Db()) Assert.Equal(0, await db.Kunden.CountAsync());

        await vm.SeedDatabaseCommand.ExecuteAsync(null);
        using (var db = Db())
        {
            Assert.True(await db.Kunden.CountAsync() > 0);
            Assert.True(await db.Rechnungen.CountAsync() > 0);
        }
    }

    [Fact]
    public async Task Stammdatenuebernahme_LegtKundenAusRechnungenOhneKundeAn()
    {
        await RechnungOhneKundeAsync();

        var vm = new StammdatenUebernahmeViewModel(Get<StammdatenUebernahmeService>(), "Pro");
        await vm.LadePlanAsync();
        // The single invoice without a customer must yield exactly one planned customer.
        Assert.Single(vm.Kunden);
        await vm.UebernehmenCommand.ExecuteAsync(null);

        Assert.True(vm.IstAbgeschlossen);
        using var pruef = Db();
        var kunde = Assert.Single(await pruef.Kunden.ToListAsync());
        // The invoice must now point to the customer that was created.
        Assert.Equal(kunde.Id, (await pruef.Rechnungen.SingleAsync()).KundeId);
    }

    [Fact]
    public async Task Dublettenbereinigung_LaesstVonZweiKundenEinenUebrig()
    {
        await DoppelteKundenAsync();

        var vm = new StammdublettenViewModel(Get<StammdublettenService>());
        await vm.LadePlanAsync();
        await vm.BereinigenCommand.ExecuteAsync(null);

        Assert.True(vm.IstAbgeschlossen);
        using var db = Db();
        Assert.Equal(1, await db.Kunden.CountAsync());
    }

    [AvaloniaFact]
    public void Thema_Gespeichert_Angewendet_UndBeimNaechstenStartWiederGelesen()
    {
        // The theme is both applied to the shared application and stored. The second view model
        // has to read it back as dark.
        new SettingsViewModel(new ThemeSettingsService()).SetThemeDarkCommand.Execute(null);
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

        var neu = new SettingsViewModel(new ThemeSettingsService());
        Assert.True(neu.IsThemeDark);
        // Switching back to System keeps the dark theme from carrying over into later headless
        // tests.
        neu.SetThemeSystemCommand.Execute(null);
    }

    private sealed class Bindungsfehler : ILogSink
    {
        public List<string> Meldungen { get; } = [];
        /// <summary>
        /// Only binding warnings and errors are collected. Other areas and levels are ignored.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Meldungen.Add(messageTemplate);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Meldungen.Add(messageTemplate + " " + string.Join(" | ", propertyValues));
    }

    [AvaloniaFact]
    public async Task Seiten_OeffnenMitIhremViewModel_OhneBindungsfehler()
    {
        // Seeds the data the pages need, so their lists have rows to bind against.
        await RechnungOhneKundeAsync();
        await DoppelteKundenAsync();
        var uebernahme = new StammdatenUebernahmeViewModel(Get<StammdatenUebernahmeService>(), "Pro");
        await uebernahme.LadePlanAsync();
        var dubletten = new StammdublettenViewModel(Get<StammdublettenService>());
        await dubletten.LadePlanAsync();
        var eigene = Get<EigeneDatenViewModel>();
        await BisAsync(() => eigene.Vorlagen.Auswahl.Count > 0);

        var fehler = new Bindungsfehler();
        // Logger.Sink is global; the previous sink is restored in finally even if a page throws.
        var vorher = Logger.Sink;
        Logger.Sink = fehler;
        try
        {
            Control[] seiten =
            [
                new EigeneDatenView { DataContext = eigene },
                new AboutView { DataContext = Get<AboutViewModel>() },
                new DevView { DataContext = Get<DevViewModel>() },
                new SettingsView { DataContext = new SettingsViewModel(new ThemeSettingsService()) },
                new StammdatenUebernahmeView { DataContext = uebernahme },
                new StammdublettenView { DataContext = dubletten },
            ];
            foreach (var seite in seiten)
            {
                // Each page is shown in a window so its template is applied. RunJobs then flushes
                // the queued layout and binding work.
                var fenster = new Window { Content = seite };
                fenster.Show();
                Dispatcher.UIThread.RunJobs();
                // Jeden Reiter einmal zeigen, damit auch dessen Inhalt gebunden wird.
                foreach (var reiter in seite.GetVisualDescendants().OfType<TabControl>().ToList())
                    for (var i = 0; i < reiter.ItemCount; i++) { reiter.SelectedIndex = i; Dispatcher.UIThread.RunJobs(); }
                fenster.Close();
            }
        }
        finally
        {
            Logger.Sink = vorher;
        }

        Assert.Empty(fehler.Meldungen);
    }
}
