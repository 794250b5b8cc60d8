/*
 * Drives the preview-then-apply dialog for taking over old customers and article templates.
 * LadePlanAsync fetches a plan from the service and wraps each customer proposal in a row,
 * together with similar existing customers looked up for that row; it also wraps each article
 * proposal. UebernehmenAsync splits the selected customers into new ones and ones assigned to an
 * existing customer, assigns the latter's invoices first, and then passes the rest with the
 * selected articles to the service in one call. IstLaden, IstAbgeschlossen and a flag set at load
 * time decide whether the command can run, and CloseRequested asks the view to close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Geführte Übernahme alter Stammdaten (Kunden und Artikelvorlagen).
///
/// Der Nutzer bekommt vor dem Schreiben eine Vorschau, in der er jede Zeile abwählen
/// oder einen Kunden einem schon vorhandenen Kunden zuordnen kann statt ihn neu anzulegen.
/// </summary>
public sealed partial class StammdatenUebernahmeViewModel : ViewModelBase
{
    private readonly StammdatenUebernahmeService _service;
    /// <summary>
    /// Set at the end of a load to whether the preview has any rows at all, not whether any row is
    /// still selected.
    /// </summary>
    private bool _hatGewaehlteQuellen;

    public StammdatenUebernahmeViewModel(StammdatenUebernahmeService service, string editionName)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Intro = AppText.Format("Uebernahme_Dialog_Intro", editionName);
    }

    public string Intro { get; }

    public ObservableCollection<KundenUebernahmeZeileViewModel> Kunden { get; } = [];

    public ObservableCollection<ArtikelUebernahmeZeileViewModel> Artikel { get; } = [];

    public bool HatKunden => Kunden.Count > 0;

    public bool HatArtikel => Artikel.Count > 0;

    public bool HatInhalt => HatKunden || HatArtikel;

    public event Action? CloseRequested;

    /// <summary>Baut die Vorschau der zu übernehmenden Stammdaten.</summary>
    public async Task LadePlanAsync(CancellationToken ct = default)
    {
        // The finally block resets IstLaden even when the service throws; this method has no
        // catch, so load errors reach the caller.
        IstLaden = true;
        Meldung = null;
        try
        {
            UebernahmePlan plan = await _service.ErstellePlanAsync(ct);

            // Clearing happens only after the plan has arrived, so a failed ErstellePlanAsync
            // leaves the previous rows in place, and a reload replaces rows instead of appending.
            Kunden.Clear();
            foreach (KundenUebernahmeVorschlag vorschlag in plan.Kunden)
            {
                KundenUebernahmeZeileViewModel zeile = new(vorschlag);
                // Pro Zeile ähnliche, bereits vorhandene Kunden suchen.
                IReadOnlyList<KundenAbgleichsTreffer> vorhandene =
                    await _service.FindeAehnlicheVorhandeneKundenAsync(vorschlag.Quellen, ct);
                // The lookups are awaited one after another, so a plan with N customers costs N
                // sequential service calls before the preview is complete.
                zeile.SetzeVorhandeneTreffer(vorhandene);
                Kunden.Add(zeile);
            }

            Artikel.Clear();
            foreach (ArtikelUebernahmeVorschlag vorschlag in plan.Artikel)
            {
                Artikel.Add(new ArtikelUebernahmeZeileViewModel(vorschlag));
            }

            // These are computed properties that collection changes do not announce, so they are
            // raised by hand once both lists are filled.
            OnPropertyChanged(nameof(HatKunden));
            OnPropertyChanged(nameof(HatArtikel));
            OnPropertyChanged(nameof(HatInhalt));
            _hatGewaehlteQuellen = HatInhalt;
        }
        finally
        {
            IstLaden = false;
        }
    }

    [ObservableProperty]
    private bool istLaden;

    [ObservableProperty]
    private string? meldung;

    [ObservableProperty]
    private bool istAbgeschlossen;

    [RelayCommand(CanExecute = nameof(KannUebernehmen))]
    private async Task UebernehmenAsync(CancellationToken ct)
    {
        // Repeats the CanExecute conditions, so a call that bypasses the command state still
        // cannot run twice or during loading.
        if (IstAbgeschlossen || IstLaden)
        {
            return;
        }

        IstLaden = true;
        Meldung = AppText.Get("Uebernahme_Laeuft");
        try
        {
            // Gewählte Kunden aufteilen: neu anlegen oder einem vorhandenen Kunden zuordnen.
            List<IReadOnlyList<Rechnung>> neuanlageKunden = [];
            List<(Guid KundeId, IReadOnlyList<Rechnung> Rechnungen)> zuKundenWeiterreichung = [];
            foreach (KundenUebernahmeZeileViewModel kunde in Kunden.Where(k => k.IstGewaehlt))
            {
                KundenZuordnungsZiel? ziel = kunde.GewaehltesZiel;
                // Only a target that is not a new creation and carries a KundeId goes to an
                // existing customer; a null target, a new-creation target or one without an id
                // falls through to new creation.
                if (ziel is { IstNeuAnlage: false, KundeId: { } kundeId })
                {
                    zuKundenWeiterreichung.Add((kundeId, kunde.Quellen));
                }
                else
                {
                    neuanlageKunden.Add(kunde.Quellen);
                }
            }

            int zugeordneteRechnungen = 0;
            // Assignments run before the main takeover, and each call is awaited in turn. If one
            // throws, the earlier ones stay done and UebernehmenAsync is never reached.
            foreach ((Guid kundeId, IReadOnlyList<Rechnung> rechnungen) in zuKundenWeiterreichung)
            {
                zugeordneteRechnungen += await _service.RechnungenVorhandenemKundeZuordnenAsync(kundeId, rechnungen, ct);
            }

            List<IReadOnlyList<Position>> artikelPassend = [.. Artikel
                .Where(a => a.IstGewaehlt)
                .Select(a => a.Quellen)];

            UebernahmeErgebnis ergebnis = await _service.UebernehmenAsync(neuanlageKunden, artikelPassend, ct);
            // Reached only after every service call has succeeded; on an exception the flag stays
            // false, so the command can be tried again.
            IstAbgeschlossen = true;
            Meldung = AppText.Format("Uebernahme_Ergebnis", ergebnis.AngelegteKunden, ergebnis.AngelegteArtikel,
                ergebnis.VerknuepfteRechnungen, ergebnis.VerknuepftePositionen);
            // Example: two invoices assigned to existing customers adds the assigned-count
            // sentence; with zero it is left out.
            if (zugeordneteRechnungen > 0)
            {
                Meldung += " " + AppText.Format("Uebernahme_Ergebnis_Zugeordnet", zugeordneteRechnungen);
            }

            // Re-evaluates KannUebernehmen now that IstAbgeschlossen is true, so the view can
            // disable the button.
            UebernehmenCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Meldung = AppText.Format("Uebernahme_Fehler", ex.Message);
        }
        finally
        {
            IstLaden = false;
        }
    }

    /// <summary>
    /// All three conditions must hold: not finished, not busy, and the last load found rows.
    /// </summary>
    private bool KannUebernehmen()
        => !IstAbgeschlossen && !IstLaden && _hatGewaehlteQuellen;

    [RelayCommand]
    private void Spaeter()
        => CloseRequested?.Invoke();

    [RelayCommand]
    private void Schliessen()
        => CloseRequested?.Invoke();
}
