/*
 * Headless Avalonia tests that run the dunning and payment screens end to end against a temporary
 * data folder. Each test instance points the data-directory environment variable at its own folder
 * and builds the real service provider through App's private ConfigureServices. It then creates
 * the SQLite schema and routes Avalonia's logger into itself, so binding warnings collect in a
 * list that each test expects to be empty. Invoices are seeded through the customer and invoice
 * services, and view models come from the provider. Views are built the way the main window builds
 * them, and asynchronous loading is awaited by polling the dispatcher.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.ViewModels;
using PersonalRechnung.ViewModels.Editoren;
using UglyToad.PdfPig;

namespace PersonalRechnung.Tests;

/// <summary>Mahnwesen und Zahlungen: die View-Models aus App.ConfigureServices, ihre Views über den ViewLocator, auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class DataScreensTests : IDisposable, ILogSink
{
    /// <summary>
    /// Saved so Dispose can put back whatever data directory was set before this test.
    /// </summary>
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-screens2b-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Logger.Sink is process-wide, so the previous sink is kept and restored in Dispose.
    /// </summary>
    private readonly ILogSink? _sinkVorher = Logger.Sink;
    /// <summary>
    /// Filled through the ILogSink members and asserted empty at the end of each test.
    /// </summary>
    private readonly List<string> _bindungsFehler = [];
    private readonly ServiceProvider _sp;
    /// <summary>
    /// Due dates are set relative to this value, e.g. Heute minus 30 days gives a case 30 days
    /// overdue.
    /// </summary>
    private static readonly DateOnly Heute = DateOnly.FromDateTime(DateTime.Today);

    public DataScreensTests()
    {
        // The folder must exist and the variable must be set before ConfigureServices runs, so
        // services built from the provider resolve their storage to this folder.
        Directory.CreateDirectory(_ordner);
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);
        // Invokes App's private static ConfigureServices through reflection to get the program's
        // own registrations; the cast expects a ServiceProvider back.
        _sp = (ServiceProvider)typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        using var db = Get<RechnungDbContext>();
        // Creates the schema in the fresh folder; this context is disposed when the constructor
        // ends.
        db.Database.EnsureCreated();
        // From here on, binding warnings go to this instance instead of the previous sink.
        Logger.Sink = this;
    }

    public void Dispose()
    {
        Logger.Sink = _sinkVorher;
        // The provider is disposed and the SQLite pools are cleared before deletion, since pooled
        // connections can keep the database file open.
        _sp.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        // Deletion is best effort: an IOException is swallowed so cleanup cannot fail a test.
        try { Directory.Delete(_ordner, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Only binding messages at Warning or above are enabled, so other areas and lower levels never
    /// reach Log.
    /// </summary>
    bool ILogSink.IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    void ILogSink.Log(LogEventLevel level, string area, object? source, string messageTemplate) => _bindungsFehler.Add(messageTemplate);
    /// <summary>
    /// For templated messages the property values are appended to the template text.
    /// </summary>
    void ILogSink.Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
        _bindungsFehler.Add(messageTemplate + " " + string.Join(" | ", propertyValues));

    /// <summary>
    /// Throws for an unregistered type, so a missing registration fails the test instead of
    /// yielding null.
    /// </summary>
    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    /// <summary>Zeigt das View-Model, wie das Hauptfenster es zeigt (ViewLocator), und liefert die gebaute View.</summary>
    private Control Zeige(object vm)
    {
        // Putting the view model itself in Content lets the window's data templates, including the
        // ViewLocator, pick and build the view.
        var fenster = new Window { Content = vm };
        fenster.Show();
        // Runs pending dispatcher work so the view exists before the presenter's child is
        // inspected.
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsAssignableFrom<Control>(fenster.Presenter?.Child);
        Assert.IsNotType<TextBlock>(view); // "Not Found: …"
        return view;
    }

    private static async Task WarteBis(Func<bool> bedingung)
    {
        // Polls at most 500 times with 20 ms pauses, about 10 seconds, pumping the dispatcher each
        // round so loads started on the UI thread can finish.
        for (var i = 0; i < 500 && !bedingung(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // Checked once more after the loop, so a condition still false after the timeout fails
        // here.
        Assert.True(bedingung());
    }

    private async Task<Rechnung> OffeneRechnungAsync(string kundenname, decimal preis, DateOnly faellig)
    {
        var kunden = Get<IKundenService>();
        var kunde = await kunden.CreateAsync(new Kunde
        {
            Name = kundenname, Kundennummer = await kunden.GetNextKundennummerAsync(),
            Postadresse = new Adresse { Strasse = "Hauptstr.", Hausnummer = "1", Plz = "10115", Ort = "Berlin" }
        });
        // One position of quantity 1 at the given net price and normal rate; invoice date and due
        // date both get faellig.
        var rechnung = new Rechnung
        {
            KundeId = kunde.Id, Kundenname = kunde.Name, Datum = faellig, Faelligkeitsdatum = faellig,
            Status = RechnungsStatus.Entwurf, Rechnungstyp = Rechnungstyp.Regelbesteuerung,
            SteuerModusZumZeitpunkt = Rechnungstyp.Regelbesteuerung,
            Positionen = [new Position { Bezeichnung = "Beratung", Menge = 1, Einheit = "Std", EinzelNetto = Money.FromDecimal(preis), Steuersatz = SteuerKategorie.Normal }]
        };
        await Get<IRechnungService>().CreateAsync(rechnung);
        // Reloaded after creation and moved to Offen through UpdateAsync; callers use the returned
        // invoice for its number and gross total.
        var entwurf = (await Get<IRechnungService>().GetByIdAsync(rechnung.Id))!;
        entwurf.Status = RechnungsStatus.Offen;
        return await Get<IRechnungService>().UpdateAsync(entwurf);
    }

    [AvaloniaFact]
    public async Task Mahnwesen_listet_die_ueberfaellige_Rechnung_und_erstellt_Mahnung_und_PDF()
    {
        var rechnung = await OffeneRechnungAsync("Gamma KG", 100m, Heute.AddDays(-30));
        var eigeneDaten = await Get<EigeneDatenStorageService>().LoadAsync();
        // Saved before MahnwesenViewModel is resolved, so its load sees the 2.50 fee.
        eigeneDaten.MahnPolicy.GetStufe(Mahnstufe.Zahlungserinnerung).Gebuehr = 2.5m; // in Eigene Daten gespeichert
        await Get<EigeneDatenStorageService>().SaveAsync(eigeneDaten);

        var vm = Get<MahnwesenViewModel>();
        // The view model starts loading on its own; the test waits until loading ends with at
        // least one case.
        await WarteBis(() => !vm.IsBusy && vm.Mahnfaelle.Count > 0);
        Assert.IsType<Views.MahnwesenView>(Zeige(vm));
        var fall = Assert.Single(vm.Mahnfaelle);
        Assert.Equal(rechnung.Rechnungsnummer, fall.Rechnungsnummer);
        Assert.Equal(30, fall.TageUeberfaellig);
        // The single case is expected to be selected automatically, and both commands below act on
        // it.
        Assert.Same(fall, vm.SelectedMahnfall);
        Assert.Equal(Money.FromDecimal(2.5m), fall.Mahngebuehr);

        await vm.MahnungPdfErstellenCommand.ExecuteAsync(null);
        // ErrorMessage serves as the failure text if no file was written.
        Assert.True(File.Exists(vm.LastGeneratedPdfPath), vm.ErrorMessage);
        using (var pdf = PdfDocument.Open(vm.LastGeneratedPdfPath))
            Assert.Contains(rechnung.Rechnungsnummer, string.Concat(pdf.GetPages().Select(p => p.Text)));

        await vm.MahnungErstellenCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        using var db = Get<RechnungDbContext>();
        var mahnung = await db.Mahnungen.SingleAsync();
        Assert.Equal(rechnung.Id, mahnung.RechnungId);
        // The stored reminder must carry the case's next stage and the configured fee of 2.50.
        Assert.Equal(fall.NaechsteMahnstufe, mahnung.Stufe);
        Assert.Equal(Money.FromDecimal(2.5m), mahnung.Gebuehr);
        Assert.Empty(_bindungsFehler);
    }

    [AvaloniaFact]
    public async Task Konto_angelegt_Zahlung_erfasst_und_offene_Zahlung_zugeordnet()
    {
        // Three open invoices due today, 100, 50 and 80 net: one each for direct capture,
        // assignment and correction.
        var erste = await OffeneRechnungAsync("Alpha GmbH", 100m, Heute);
        var zweite = await OffeneRechnungAsync("Beta AG", 50m, Heute);
        var dritte = await OffeneRechnungAsync("Gamma KG", 80m, Heute);

        // Konto über die Kontenseite und ihren Editor.
        var konten = Get<KontenViewModel>();
        konten.NeuesKontoCommand.Execute(null);
        konten.KontoEditor!.Konto.Bezeichnung = "Girokonto";
        await konten.KontoEditor.SaveCommand.ExecuteAsync(null);
        await WarteBis(() => konten.Konten.Any(k => k.Bezeichnung == "Girokonto"));
        // Single also asserts that exactly one account exists.
        var konto = konten.Konten.Single();
        // Das eben angelegte Konto in derselben Seite bearbeiten und noch einmal speichern.
        konten.KontoBearbeitenCommand.Execute(null);
        var editor = konten.KontoEditor!;
        editor.Konto.Bezeichnung = "Girokonto Hausbank";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Null(editor.ErrorMessage);
        await WarteBis(() => konten.Konten.Any(k => k.Bezeichnung == "Girokonto Hausbank"));

        // Zahlung erfassen und der ersten Rechnung zuordnen.
        var erfassen = Get<PaymentCaptureViewModel>();
        // The capture screen loads its accounts itself; the payment needs a selected account to be
        // booked on.
        await WarteBis(() => erfassen.SelectedKonto is not null && !erfassen.IsBusy);
        Assert.IsType<Views.Editoren.PaymentCaptureView>(Zeige(erfassen));
        // Captures the invoice's full gross total, finds the invoice by number, selects it and
        // saves; the invoice must then be Bezahlt.
        async Task ErfasseFuerAsync(Rechnung rechnung, string absender)
        {
            erfassen.Zahlungsbetrag = rechnung.SummeBrutto;
            erfassen.Absender = absender;
            erfassen.RechnungsnummerSuchtext = rechnung.Rechnungsnummer;
            await erfassen.SearchCandidatesCommand.ExecuteAsync(null);
            erfassen.KandidatRechnungen.Single(k => k.Rechnung.Id == rechnung.Id).IsSelected = true;
            await erfassen.SaveCommand.ExecuteAsync(null);
            Assert.Null(erfassen.ErrorMessage);
            Assert.Equal(RechnungsStatus.Bezahlt, (await Get<IRechnungService>().GetByIdAsync(rechnung.Id))!.Status);
        }
        await ErfasseFuerAsync(erste, "Alpha GmbH");

        // Eine Buchung ohne Zuordnung (wie aus dem Kontoauszug) wird auf der Zuordnungsseite der zweiten Rechnung zugeordnet.
        using (var db = Get<RechnungDbContext>())
        {
            // Added straight through the context with no assignment, so it shows up as unassigned;
            // amount and invoice number match the second invoice.
            db.Zahlungen.Add(new Zahlung { KontoId = konto.Id, Betrag = zweite.SummeBrutto, Datum = Heute, Zahlungsart = Zahlungsart.Ueberweisung, Absender = "Beta AG", Rechnungsnummer = zweite.Rechnungsnummer });
            await db.SaveChangesAsync();
        }
        var zuordnen = Get<PaymentViewModel>();
        // Waits until the assignment page has the unassigned payment, an account and the second
        // invoice among its candidates.
        await WarteBis(() => zuordnen.HasNichtZugeordneteZahlungen && zuordnen.SelectedKonto is not null
                             && zuordnen.PassendeRechnungen.Any(p => p.Rechnung.Id == zweite.Id));
        Assert.IsType<PaymentView>(Zeige(zuordnen));
        zuordnen.PassendeRechnungen.Single(p => p.Rechnung.Id == zweite.Id).IsSelected = true;
        await zuordnen.ZuordnungCommand.ExecuteAsync(null);

        Assert.Null(zuordnen.ErrorMessage);
        Assert.Equal(RechnungsStatus.Bezahlt, (await Get<IRechnungService>().GetByIdAsync(zweite.Id))!.Status);
        Assert.Empty(await Get<IRechnungService>().GetNichtZugeordneteZahlungenAsync());
        // Die eben zugeordnete Buchung bleibt nicht im Formular und kann kein zweites Mal gebucht werden.
        Assert.False(zuordnen.ZuordnungCommand.CanExecute(null));

        // Korrekturmodus: die Zahlung der ersten Rechnung wird storniert und der dritten zugeordnet; die erste ist wieder offen, nichts bezahlt.
        Guid ersteZahlungId;
        // The payment booked for the first invoice is found through its assignment row.
        using (var db = Get<RechnungDbContext>())
            ersteZahlungId = (await db.ZahlungsZuordnungen.SingleAsync(z => z.RechnungId == erste.Id)).ZahlungId;
        // Eine Korrektur, deren neue Zahlung abgewiesen wird, lässt die alte Zahlung zugeordnet.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<IRechnungService>().ZahlungKorrigierenAsync(
            new ZahlungKorrekturRequest { ZahlungId = ersteZahlungId }));
        Assert.Equal(RechnungsStatus.Bezahlt, (await Get<IRechnungService>().GetByIdAsync(erste.Id))!.Status);
        // The old payment's id and correction mode are set before capturing, so the capture for
        // the third invoice replaces that payment.
        erfassen.KorrekturZahlungIdText = ersteZahlungId.ToString();
        erfassen.Korrekturmodus = true;
        await ErfasseFuerAsync(dritte, "Gamma KG");
        var storniert = (await Get<IRechnungService>().GetByIdAsync(erste.Id))!;
        Assert.Equal(RechnungsStatus.Offen, storniert.Status);
        Assert.True(storniert.SummeBezahlt.IsZero);
        Assert.Empty(_bindungsFehler);
    }
}
