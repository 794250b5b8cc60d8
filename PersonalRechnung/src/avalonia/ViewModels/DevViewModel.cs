/*
 * Runs a developer panel with two independent parts: an edition switch and a demo-database area.
 * The edition flags mirror the feature service and are refreshed whenever it raises Changed, so
 * the Set commands only write to the service. Reset, full seed, marketing seed and partial seed
 * are async commands that share one busy flag and one status text. While any of them runs, all
 * four are disabled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Dev-ViewModel für Entwickler-Werkzeuge. Hält reine Anzeige-Properties (IsPro/IsBasis/IsFrei)
/// für die Segment-Toggle sowie die Commands zum Setzen der Edition. Zusätzlich bedient es den
/// „Demo-DB"-Bereich (Zurücksetzen, Seeden, Marketing-Seed, Teil-Seed).
/// </summary>
public partial class DevViewModel : ViewModelBase
{
    private readonly IAppFeatureStateService _features;
    /// <summary>
    /// Optional; when null, all three seed commands stay disabled and return immediately.
    /// </summary>
    private readonly IDemoDataService? _demoDataService;
    /// <summary>
    /// Optional; reset and the full and marketing seeds require it in their CanExecute checks,
    /// though only reset uses it directly.
    /// </summary>
    private readonly RechnungDbContext? _db;

    private string _devStatusMessage = string.Empty;

    private bool _isBusyDev;

    /// <summary>
    /// Builds its own feature service and leaves both database dependencies null, so every
    /// demo-database command stays disabled.
    /// </summary>
    public DevViewModel()
        : this(new AppFeatureStateService(null, null), null, null)
    {
    }

    // Teil-Seed-Checkboxen: standardmäßig alle Bereiche ausgewählt.
    [ObservableProperty]
    private bool seedKonten = true;

    [ObservableProperty]
    private bool seedKunden = true;

    [ObservableProperty]
    private bool seedArtikel = true;

    [ObservableProperty]
    private bool seedRechnungen = true;

    public DevViewModel(IAppFeatureStateService features, IDemoDataService? demoDataService = null, RechnungDbContext? db = null)
    {
        _features = features;
        _demoDataService = demoDataService;
        _db = db;

        // Subscribing before the first refresh lets later edition changes reach the flags, while
        // RefreshState fills them for the current edition.
        _features.Changed += OnFeatureStateChanged;
        RefreshState();
    }

    public bool IsPro { get; private set; }

    public bool IsBasis { get; private set; }

    public bool IsFrei { get; private set; }

    /// <summary>
    /// Has no backing field and is read live from the service, so the view sees changes only when
    /// RefreshState raises PropertyChanged for it.
    /// </summary>
    public bool CanChange => _features.CanChangeEdition;

    public bool IsLocked => !CanChange;

    private void OnFeatureStateChanged(object? sender, System.EventArgs e) => RefreshState();

    /// <summary>
    /// Sets exactly one flag for each known edition: for example, Basis gives false, true, false.
    /// Any other edition value leaves all three flags false. Notifications are raised
    /// unconditionally because CanChange and IsLocked are computed and have no setters of their
    /// own.
    /// </summary>
    private void RefreshState()
    {
        var edition = _features.Edition;
        IsPro = edition == AppEdition.Pro;
        IsBasis = edition == AppEdition.Basis;
        IsFrei = edition == AppEdition.Frei;

        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(IsBasis));
        OnPropertyChanged(nameof(IsFrei));
        OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(IsLocked));
    }

    /// <summary>
    /// The flags update through the service's Changed event, not here.
    /// </summary>
    [RelayCommand]
    private void SetPro() => _features.SetEdition(AppEdition.Pro);

    [RelayCommand]
    private void SetBasis() => _features.SetEdition(AppEdition.Basis);

    [RelayCommand]
    private void SetFrei() => _features.SetEdition(AppEdition.Frei);

    // ----- Demo-DB-Bereich -----

    /// <summary>Status-/Erfolgs-/Fehlermeldung der Demo-DB-Befehle.</summary>
    public string DevStatusMessage
    {
        get => _devStatusMessage;
        set => SetProperty(ref _devStatusMessage, value);
    }

    /// <summary>
    /// True, solange einer der Demo-DB-Befehle (Reset/Seed/Marketing-Seed/Teil-Seed) laeuft. Sperrt
    /// die Buttons waehrend eines Laufs.
    /// </summary>
    public bool IsBusyDev
    {
        get => _isBusyDev;
        set
        {
            // SetProperty returns false for an unchanged value, so CanExecute is re-queried only
            // on a real transition.
            if (SetProperty(ref _isBusyDev, value))
            {
                ResetDatabaseCommand.NotifyCanExecuteChanged();
                SeedDatabaseCommand.NotifyCanExecuteChanged();
                SeedMarketingCommand.NotifyCanExecuteChanged();
                TeilSeedCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>Zurücksetzen: nur ohne laufenden Befehl und mit vorhandenem DbContext.</summary>
    public bool CanResetDatabase => !IsBusyDev && _db != null;

    /// <summary>Demo-Datenbestand generieren: nur ohne laufenden Befehl, mit Demo-Daten-Dienst und DbContext.</summary>
    public bool CanSeedDatabase => !IsBusyDev && _demoDataService != null && _db != null;

    /// <summary>Marketing-Seed: nur ohne laufenden Befehl, mit Demo-Daten-Dienst und DbContext.</summary>
    public bool CanSeedMarketing => !IsBusyDev && _demoDataService != null && _db != null;

    /// <summary>Teil-Seed für die ausgewählten Bereiche (Konten, Kunden, Artikel, Rechnungen):
    /// nur ohne laufenden Befehl und mit Demo-Daten-Dienst.</summary>
    public bool CanTeilSeed => !IsBusyDev && _demoDataService != null;

    [RelayCommand(CanExecute = nameof(CanResetDatabase))]
    private async Task ResetDatabase(CancellationToken ct = default)
    {
        // Repeats the CanExecute check for direct calls and returns without touching the busy flag
        // or status.
        if (_db == null)
        {
            return;
        }

        // Busy is set before the first await, so the buttons stay locked for the whole run. The
        // finally block releases it after success, failure or cancellation.
        IsBusyDev = true;
        DevStatusMessage = AppText.Get("Dev_Status_DbNeuErstellen");
        try
        {
            // Deleting and then creating on the same context leaves an empty database with the
            // model's schema.
            await _db.Database.EnsureDeletedAsync(ct);

            // Veraltete Connection-Pools leeren, damit der nachfolgende EnsureCreated-Lauf auf eine
            // frische physische DB-Verbindung geht.
            SqliteConnection.ClearAllPools();

            await _db.Database.EnsureCreatedAsync(ct);
            DevStatusMessage = AppText.Get("Dev_Status_DbNeuErstellt");
        }
        catch (System.Exception ex)
        {
            // Any exception, including cancellation, becomes status text instead of propagating
            // out of the command.
            DevStatusMessage = AppText.Format("Dev_Error_Fehler", ex.Message);
        }
        finally
        {
            IsBusyDev = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSeedDatabase))]
    private async Task SeedDatabase(CancellationToken ct = default)
    {
        if (_demoDataService == null)
        {
            return;
        }

        IsBusyDev = true;
        DevStatusMessage = AppText.Get("Dev_Status_VollSeedingLaeuft");
        try
        {
            // The seeding itself lives in the demo-data service; this method only brackets it with
            // the busy flag and status texts.
            await _demoDataService.SeedAsync(ct);
            DevStatusMessage = AppText.Get("Dev_Status_DemoAngelegt");
        }
        catch (System.Exception ex)
        {
            DevStatusMessage = AppText.Format("Dev_Error_Fehler", ex.Message);
        }
        finally
        {
            IsBusyDev = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSeedMarketing))]
    private async Task SeedMarketing(CancellationToken ct = default)
    {
        if (_demoDataService == null)
        {
            return;
        }

        IsBusyDev = true;
        DevStatusMessage = AppText.Get("Dev_Status_MarketingSeedLaeuft");
        try
        {
            await _demoDataService.SeedMarketingAsync(ct);
            DevStatusMessage = AppText.Get("Dev_Status_MarketingAngelegt");
        }
        catch (System.Exception ex)
        {
            DevStatusMessage = AppText.Format("Dev_Error_Fehler", ex.Message);
        }
        finally
        {
            IsBusyDev = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTeilSeed))]
    private async Task TeilSeed(CancellationToken ct = default)
    {
        if (_demoDataService == null)
        {
            return;
        }

        // Frontend-Minimum vor dem Aufruf: ohne Auswahl keinen DB-Zugriff, kein Laden-Indikator.
        if (!SeedKonten && !SeedKunden && !SeedArtikel && !SeedRechnungen)
        {
            DevStatusMessage = AppText.Get("Dev_Error_TeilSeedBereich");
            return;
        }

        IsBusyDev = true;
        DevStatusMessage = AppText.Get("Dev_Status_TeilSeedLaeuft");
        try
        {
            // The checkbox values are passed positionally as Konten, Kunden, Artikel, Rechnungen,
            // so with only Kunden ticked the call receives false, true, false, false. An empty
            // result list shows the Dev_Status_TeilSeedNichts text rather than a blank status.
            IReadOnlyList<string> saetze = await _demoDataService.SeedTeilAsync(
                SeedKonten, SeedKunden, SeedArtikel, SeedRechnungen, ct);
            // Eine Zeile je geseedetem Bereich.
            DevStatusMessage = saetze.Count > 0
                ? string.Join(System.Environment.NewLine, saetze)
                : AppText.Get("Dev_Status_TeilSeedNichts");
        }
        catch (System.Exception ex)
        {
            // Uses its own partial-seed error text instead of the shared Dev_Error_Fehler.
            DevStatusMessage = AppText.Format("Dev_Error_TeilSeedFehlgeschlagen", ex.Message);
        }
        finally
        {
            IsBusyDev = false;
        }
    }
}
