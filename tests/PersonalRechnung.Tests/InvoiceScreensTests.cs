/*
 * Headless tests of the invoice screens using the program's real service provider on a temp data
 * folder. The constructor sets the data-directory variable, builds the provider through App's
 * private ConfigureServices and creates the schema. Dispose clears SQLite pools before deleting
 * the folder. Invoices are composed in the editor, opened as the main view model opens it, with a
 * blocking poll that pumps the dispatcher while lists load. The last test puts each view in a
 * window and collects binding warnings through a local log sink.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.ViewModels;
using PersonalRechnung.ViewModels.Editoren;

namespace PersonalRechnung.Tests;

/// <summary>Rechnungsbildschirme mit den Diensten aus App.ConfigureServices auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class InvoiceScreensTests : IDisposable
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-invoices-" + Guid.NewGuid().ToString("N"));
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly ServiceProvider _sp;

    public InvoiceScreensTests()
    {
        Directory.CreateDirectory(_ordner);
        // Set before the provider is built, so its services store in the temp folder.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);
        _sp = (ServiceProvider)typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        using var db = Get<RechnungDbContext>();
        db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _sp.Dispose();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        // Best effort: an IOException on delete is ignored.
        try { Directory.Delete(_ordner, recursive: true); } catch (IOException) { }
    }

    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    /// <summary>
    /// A blocking poll for up to 20 seconds that pumps the dispatcher every 10 ms; the final check
    /// makes a timeout fail the test.
    /// </summary>
    private static void Warte(Func<bool> bedingung)
    {
        var bis = DateTime.UtcNow.AddSeconds(20);
        while (!bedingung() && DateTime.UtcNow < bis)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(bedingung());
    }

    /// <summary>Der Editor, wie MainViewModel.OpenRechnungCreate ihn öffnet.</summary>
    private RechnungCreateViewModel Editor()
    {
        // MainViewModel is resolved before the static request runs, and the editor is read back
        // from its CurrentView.
        var main = Get<MainViewModel>();
        MainViewModel.ShowRechnungCreateRequest!(null!);
        return Assert.IsType<RechnungCreateViewModel>(main.CurrentView);
    }

    /// <summary>
    /// Editor for a new article; onClose receives whether it was saved and the article.
    /// </summary>
    private ArtikelEditViewModel ArtikelEditor(Action<bool, Artikel?> onClose) =>
        new(Get<IArtikelService>(), Get<EigeneDatenStorageService>(), null, onClose);

    /// <summary>Regelbesteuerte Firma: Kunde und zwei Artikel im Editor gewählt, direkt final gespeichert.</summary>
    private async Task<Rechnung> FesteRechnungAsync()
    {
        // IstKleinunternehmer is false, so the invoice is taxed normally.
        await Get<EigeneDatenStorageService>().SaveAsync(new EigeneDaten { Name = "Testfirma KG", IstKleinunternehmer = false,
            Steuerangaben = new Steuerangaben { Steuernummer = "12/345/67890", UstId = "DE123456789" } });
        var kunden = Get<IKundenService>();
        var kunde = await kunden.CreateAsync(new Kunde
        {
            Name = "Muster GmbH", Kundennummer = await kunden.GetNextKundennummerAsync(),
            Postadresse = new Adresse { Strasse = "Hauptstr.", Hausnummer = "1", Plz = "10115", Ort = "Berlin", Land = "DE" }
        });
        var artikelDienst = Get<IArtikelService>();
        // Two articles, 100 and 50, both in the 19 % category.
        foreach (var (name, preis) in new[] { ("Beratung", 100m), ("Reise", 50m) })
            await artikelDienst.CreateAsync(new Artikel { Nummer = await artikelDienst.GetNextArtikelnummerAsync(), Bezeichnung = name, Einheit = "Std", Standardpreis = Money.FromDecimal(preis), Kategorie = SteuerKategorie.Regulaer19 });

        var vm = Editor();
        Warte(() => vm.Kunden.Count == 1 && vm.Artikel.Count == 2);
        vm.SelectedKunde = vm.Kunden[0];
        // Choosing the customer fills the billing address asynchronously; waiting for Berlin keeps
        // the save from running before it arrives.
        Warte(() => vm.EntwurfRechnung.Rechnungsadresse?.Ort == "Berlin");
        foreach (var artikel in vm.Artikel.ToList())
        {
            vm.SelectedArtikel = artikel;
            vm.PositionHinzufuegenCommand.Execute(null);
        }
        // The final save must pass validation, set Offen and switch the main view to open
        // invoices.
        await vm.FinalSpeichernCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        Assert.Empty(vm.ValidationErrors);
        Assert.Equal(RechnungsStatus.Offen, vm.EntwurfRechnung.Status);
        Assert.IsType<RechnungenOffenViewModel>(Get<MainViewModel>().CurrentView);
        return vm.EntwurfRechnung;
    }

    [AvaloniaFact]
    public async Task Finale_Rechnung_verlaesst_Entwuerfe_steht_in_Offen_und_wird_angezeigt()
    {
        var rechnung = await FesteRechnungAsync();

        var entwuerfe = Get<RechnungenEntwurfViewModel>();
        await entwuerfe.LoadAsync();
        Assert.DoesNotContain(entwuerfe.Rechnungen, r => r.Id == rechnung.Id);
        var offen = Get<RechnungenOffenViewModel>();
        await offen.LoadAsync();
        Assert.Contains(offen.Rechnungen, r => r.Id == rechnung.Id);

        var anzeige = Get<InvoiceDisplayViewModel>();
        anzeige.Rechnungsnummer = rechnung.Rechnungsnummer!;
        await anzeige.SucheNachRechnungsnummerCommand.ExecuteAsync(null);
        Assert.Equal(rechnung.Id, anzeige.SelectedRechnung?.Id);
        Assert.Equal(2, anzeige.SelectedRechnung!.Positionen.Count);
        Assert.True(anzeige.ShowSteuergruppen);
        // 28.50 is 19 % of 150, the net of one Beratung and one Reise.
        Assert.Equal(Money.FromDecimal(28.50m), anzeige.PositionenSteuerGesamt);
    }

    [AvaloniaFact]
    public async Task Neuer_Artikel_steht_in_der_Auswahl_leere_Bezeichnung_wird_abgewiesen()
    {
        // With no description, saving must fail with the message and never call onClose.
        var leer = ArtikelEditor((_, _) => Assert.Fail("geschlossen"));
        await leer.SpeicherCommand.ExecuteAsync(null);
        Assert.Equal("Bitte eine Bezeichnung eingeben.", leer.ErrorText);

        Artikel? gespeichert = null;
        // Keeps the article only when onClose reports success.
        var neu = ArtikelEditor((ok, a) => gespeichert = ok ? a : null);
        neu.EditingModel.Bezeichnung = "Workshop";
        neu.StandardPreisStr = "250";
        await neu.SpeicherCommand.ExecuteAsync(null);
        Assert.NotNull(gespeichert);

        var editor = Editor();
        // A newly opened editor must list the article just saved.
        Warte(() => editor.Artikel.Any(a => a.Bezeichnung == "Workshop"));
    }

    [AvaloniaFact]
    public async Task Entwurf_loeschen_in_Alle_Rechnungen()
    {
        var vm = Editor();
        vm.EntwurfRechnung.Kundenname = "Entwurf KG";
        // Adds a position without an article, so the draft has content.
        vm.PositionHinzufuegenCommand.Execute(null);
        var entwurf = vm.EntwurfRechnung;
        // Saved directly through the service, so it stays a draft.
        await Get<IRechnungService>().CreateAsync(entwurf);

        var alle = Get<RechnungenViewModel>();
        // The Alle Rechnungen pager loads on its own.
        Warte(() => alle.RechnungPager.Items.Any(r => r.Id == entwurf.Id));
        alle.SelectedRechnung = alle.RechnungPager.Items.Single(r => r.Id == entwurf.Id);
        await alle.DeleteRechnungCommand.ExecuteAsync(null);
        Assert.DoesNotContain(alle.RechnungPager.Items, r => r.Id == entwurf.Id);
        // The draft must be gone from the database too, not only from the list.
        Assert.Null(await Get<IRechnungService>().GetByIdAsync(entwurf.Id));
    }

    private sealed class BindungsFehler : ILogSink
    {
        public readonly List<string> Meldungen = new();
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Meldungen.Add(messageTemplate);
        /// <summary>
        /// For templated messages only the joined values are kept, which the filter at the end of
        /// the test matches on.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Meldungen.Add(string.Join(" | ", propertyValues)); // "Value is null." = leerer Zwischenwert, kein Namensfehler
    }

    [AvaloniaFact]
    public async Task Ansichten_oeffnen_ohne_Bindungsfehler()
    {
        var anzeige = Get<InvoiceDisplayViewModel>();
        anzeige.SetCurrentRechnung(await FesteRechnungAsync());
        var sink = new BindungsFehler();
        var vorher = Logger.Sink;
        Logger.Sink = sink;
        try
        {
            // Each view is created explicitly and given its view model as DataContext, without the
            // ViewLocator.
            var paare = new (Control Ansicht, object Vm)[]
            {
                (new Views.Editoren.RechnungCreateView(), Editor()),
                (new RechnungBaseView(), Get<RechnungenEntwurfViewModel>()),
                (new Views.RechnungenView(), Get<RechnungenViewModel>()),
                (new InvoiceDisplayView(), anzeige),
                (new ArtikelEditView(), ArtikelEditor((_, _) => { })),
            };
            foreach (var (ansicht, vm) in paare)
            {
                ansicht.DataContext = vm;
                var fenster = new Window { Content = ansicht };
                fenster.Show();
                Warte(() => true);
                // A pause and another pump let asynchronous loads finish and bind before checking.
                Thread.Sleep(200);
                Dispatcher.UIThread.RunJobs();
                if (ansicht is InvoiceDisplayView) // offene Rechnung: offener Betrag sichtbar
                    Assert.Contains(ansicht.GetVisualDescendants().OfType<TextBlock>(),
                        t => t.Text == AppText.Get("Ui_InvoiceView_OpenAmount") && t.IsEffectivelyVisible);
                // Closed before the next pair is shown.
                fenster.Close();
            }
        }
        finally { Logger.Sink = vorher; }
        // Drops those messages, merges duplicates and lists the rest in the failure text.
        var fehler = sink.Meldungen.Where(m => !m.EndsWith("Value is null.")).Distinct().ToList();
        Assert.True(fehler.Count == 0, string.Join("\n", fehler));
    }
}
