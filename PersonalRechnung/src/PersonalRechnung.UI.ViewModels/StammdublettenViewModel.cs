/*
 * Row view models and a dialog view model for merging duplicate customers and article templates.
 * LadePlanAsync asks the service for a plan of merge groups and wraps each group in a row whose
 * selection starts set. BereinigenAsync then merges every still-selected group through the
 * service, customers before articles, with one awaited call per group. The loading, completed and
 * message state, plus a flag set at load time, decide whether the merge command can run, and
 * CloseRequested asks the view to close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Stammdaten;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>Eine Kundengruppe im Dubletten-Dialog.</summary>
public sealed partial class KundenDubletteZeileViewModel : ObservableObject
{
    private readonly ZusammenfuehrVorschlag<Kunde> _vorschlag;

    public KundenDubletteZeileViewModel(ZusammenfuehrVorschlag<Kunde> vorschlag)
    {
        _vorschlag = vorschlag;
        Name = vorschlag.VorgeschlagenerName;
        // A group without a location shows an empty string rather than null.
        Ort = vorschlag.Ort ?? string.Empty;
        Vorkommen = string.Join(" · ", vorschlag.VorkommendeNamen);
        // The number of source customers that this group would merge into one.
        KundenAnzahl = vorschlag.Quellen.Count;
    }

    public string Name { get; }

    public string Ort { get; }

    public string Vorkommen { get; }

    public int KundenAnzahl { get; }

    /// <summary>
    /// Handed back unchanged to the service when this group is merged.
    /// </summary>
    public ZusammenfuehrVorschlag<Kunde> Vorschlag => _vorschlag;

    [ObservableProperty]
    private bool istGewaehlt = true;
}

/// <summary>Eine Artikelgruppe im Dubletten-Dialog.</summary>
public sealed partial class ArtikelDubletteZeileViewModel : ObservableObject
{
    private readonly ZusammenfuehrVorschlag<Artikel> _vorschlag;

    public ArtikelDubletteZeileViewModel(ZusammenfuehrVorschlag<Artikel> vorschlag)
    {
        _vorschlag = vorschlag;
        Bezeichnung = vorschlag.VorgeschlagenerName;
        // The article row shows the generic proposal's Ort value as its unit; null becomes empty.
        Einheit = vorschlag.Ort ?? string.Empty;
        Vorkommen = string.Join(" · ", vorschlag.VorkommendeNamen);
        ArtikelAnzahl = vorschlag.Quellen.Count;
    }

    public string Bezeichnung { get; }

    public string Einheit { get; }

    public string Vorkommen { get; }

    public int ArtikelAnzahl { get; }

    public ZusammenfuehrVorschlag<Artikel> Vorschlag => _vorschlag;

    [ObservableProperty]
    private bool istGewaehlt = true;
}

/// <summary>
/// Geführter Dubletten-Abgleich über Kunden und Artikelvorlagen: die gewählten
/// Gruppen werden jeweils zu einem Datensatz zusammengeführt.
/// </summary>
public sealed partial class StammdublettenViewModel : ViewModelBase
{
    private readonly StammdublettenService _service;
    /// <summary>
    /// Set when a plan is loaded, to whether the plan has any groups; later deselection does not
    /// change it.
    /// </summary>
    private bool _hatGewaehlteGruppen;

    public StammdublettenViewModel(StammdublettenService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public ObservableCollection<KundenDubletteZeileViewModel> Kunden { get; } = [];

    public ObservableCollection<ArtikelDubletteZeileViewModel> Artikel { get; } = [];

    public bool HatKunden => Kunden.Count > 0;

    public bool HatArtikel => Artikel.Count > 0;

    public bool HatInhalt => HatKunden || HatArtikel;

    public event Action? CloseRequested;

    /// <summary>Baut die Vorschau der Dubletten-Gruppen.</summary>
    public async Task LadePlanAsync(CancellationToken ct = default)
    {
        IstLaden = true;
        Meldung = null;
        try
        {
            // If this throws, the rows stay as they were because clearing comes after the await,
            // and the exception reaches the caller.
            StammDublettenPlan plan = await _service.ErstellePlanAsync(ct);

            Kunden.Clear();
            foreach (ZusammenfuehrVorschlag<Kunde> vorschlag in plan.Kunden)
            {
                Kunden.Add(new KundenDubletteZeileViewModel(vorschlag));
            }

            Artikel.Clear();
            foreach (ZusammenfuehrVorschlag<Artikel> vorschlag in plan.Artikel)
            {
                Artikel.Add(new ArtikelDubletteZeileViewModel(vorschlag));
            }

            // Computed properties that the collections do not announce, so they are raised
            // explicitly after filling.
            OnPropertyChanged(nameof(HatKunden));
            OnPropertyChanged(nameof(HatArtikel));
            OnPropertyChanged(nameof(HatInhalt));
            _hatGewaehlteGruppen = HatInhalt;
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

    /// <summary>Führt alle gewählten Gruppen zusammen.</summary>
    [RelayCommand(CanExecute = nameof(KannBereinigen))]
    private async Task BereinigenAsync(CancellationToken ct)
    {
        // Repeats the CanExecute rule, so a direct call cannot merge again after completion or
        // while loading.
        if (IstAbgeschlossen || IstLaden)
        {
            return;
        }

        IstLaden = true;
        Meldung = null;
        try
        {
            // ToList takes a snapshot of the selected groups, so the loop works on a fixed list
            // across the awaits.
            foreach (KundenDubletteZeileViewModel gruppe in Kunden.Where(k => k.IstGewaehlt).ToList())
            {
                // Groups are merged one at a time. If one fails, the groups merged before it stay
                // merged and the catch shows the error.
                await _service.KundenZusammenfuehrenAsync(gruppe.Vorschlag, ct);
            }

            foreach (ArtikelDubletteZeileViewModel gruppe in Artikel.Where(a => a.IstGewaehlt).ToList())
            {
                await _service.ArtikelZusammenfuehrenAsync(gruppe.Vorschlag, ct);
            }

            // Set only when every selected group merged without an exception; after a failure the
            // command stays available.
            IstAbgeschlossen = true;
            Meldung = AppText.Get("Ui_Settings_Dubletten_Erledigt");
            // Re-evaluates KannBereinigen so the view sees the command disabled after completion.
            BereinigenCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // The exception is shown as the dialog message instead of being rethrown, and
            // IstAbgeschlossen remains false.
            Meldung = AppText.Format("Ui_Settings_Dubletten_Fehler", ex.Message);
        }
        finally
        {
            IstLaden = false;
        }
    }

    /// <summary>
    /// Requires the dialog to be neither finished nor busy, and the last load to have found at
    /// least one group.
    /// </summary>
    private bool KannBereinigen()
        => !IstAbgeschlossen && !IstLaden && _hatGewaehlteGruppen;

    [RelayCommand]
    private void Schliessen()
        => CloseRequested?.Invoke();
}
