/*
 * Backs the editor for the user's own business data. It loads an EigeneDaten object from the
 * storage service and exposes it, its tax-rate history and its dunning policy as bindable
 * properties, then writes it back on save. Change events from the object, its tax-rate entries and
 * the dunning wrappers set HasUnsavedChanges, which the dirty-guard members at the end expose so a
 * host can save or discard before leaving. Replacing EigeneDaten moves all handlers to the new
 * object, and load and save both recompute today's tax rates and re-raise every dunning property.
 * Separate commands check for updates and export or restore a JSON backup through the main
 * window's file pickers; a restore then reloads the data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using PersonalRechnung.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.ViewModels;

public sealed partial class EigeneDatenViewModel : ViewModelBase, IEditorMitDirtyGuard
{
    private readonly EigeneDatenStorageService _storageService;
    private readonly IAppVersionService _appVersionService;
    private readonly IAppUpdateService _appUpdateService;
    /// <summary>
    /// May be null: ZeigtMahnwesenTab then falls back to true, and ZeigtVersionenTab is true
    /// because null never equals the Kleinunternehmer edition.
    /// </summary>
    private readonly Services.Features.IAppFeatureStateService _features;
    /// <summary>
    /// May be null: both backup commands are then disabled by their can-execute lambdas, and their
    /// methods also return early.
    /// </summary>
    private readonly Services.Sicherung.IDatenSicherungService _sicherung;

    /// <summary>Mahnwesen-Tab nur bei verfügbarer Mahnung-Funktion.</summary>
    public bool ZeigtMahnwesenTab => _features?.IsModuleVisible(Services.Features.AppModule.Dunning) ?? true;

    /// <summary>Versionen-Tab nicht in der Kleinunternehmer-Edition (keine Regelbesteuerung).</summary>
    public bool ZeigtVersionenTab => _features?.Edition != AppEdition.Kleinunternehmer;

    /// <summary>Voller VorlagenViewModel für die eingebettete Vorlagen-Sektion im Theme-Tab.</summary>
    public VorlagenViewModel Vorlagen { get; }

    /// <summary>Vergleichsmatrix KU/Basic/Plus.</summary>
    public IReadOnlyList<EditionFeatureZeile> EditionMatrix { get; } = ErstelleEditionMatrix();

    /// <summary>
    /// Each row pairs a localized label with three availability flags in the column order of the
    /// summary above. Labels are resolved when the instance is created, so they use the UI language
    /// active at that moment.
    /// </summary>
    private static IReadOnlyList<EditionFeatureZeile> ErstelleEditionMatrix() =>
    [
        new(AppText.Get("Ui_EditionMatrix_Row_Invoice"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_PrintPdf"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_ERechnung"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_OwnInvoices"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Kleinunternehmer"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Firmendaten"), true, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Stammdaten"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Lookup"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Regelbesteuerung"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Angebot"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Templates"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Zahlungen"), false, true, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Mahnwesen"), false, false, true),
        new(AppText.Get("Ui_EditionMatrix_Row_KontenReports"), false, false, true),
        new(AppText.Get("Ui_EditionMatrix_Row_Storno"), false, false, true),
    ];

    /// <summary>
    /// Starts as an empty object until the first load finishes. The field initializer skips the
    /// generated setter, so the constructor wires this first instance by hand.
    /// </summary>
    [ObservableProperty] private EigeneDaten eigeneDaten = new();
    public IReadOnlyList<UiSpracheOption> SprachOptionen { get; } = AppLanguages.UiSpracheOptionen;
    /// <summary>
    /// Dirty flag for the whole editor. Save and load clear it, and IsDirty and TrySpeichernAsync
    /// read it.
    /// </summary>
    [ObservableProperty] private bool hasUnsavedChanges;
    [ObservableProperty] private UiSpracheOption ausgewaehlteSprache;
    [ObservableProperty] private string sprachHinweis;
    /// <summary>
    /// Normalized language code from the last load or save. SaveEigeneDatenAsync compares it with
    /// the new code to decide whether the restart hint is shown.
    /// </summary>
    private string _gespeicherteSprachCode = "de";
    /// <summary>
    /// Display values for the rates valid today. RefreshCurrentSteuersaetze falls back to 7 and 19
    /// when no entry of a category is valid, even though EigeneDaten then holds null for that
    /// category.
    /// </summary>
    [ObservableProperty] private decimal aktuellerErmaessigtProzentsatz = 7m;
    [ObservableProperty] private decimal aktuellerNormalProzentsatz = 19m;
    /// <summary>
    /// Input values for the next entry added through the two add commands; adding an entry does not
    /// reset them.
    /// </summary>
    [ObservableProperty] private decimal neuerErmaessigtProzentsatz = 7m;
    [ObservableProperty] private decimal neuerNormalProzentsatz = 19m;

    private string _appVersion = AppText.Get("Common_NotAvailable");
    private string _assemblyVersion = AppText.Get("Common_NotAvailable");
    private string _fileVersion = AppText.Get("Common_NotAvailable");
    private bool _isCheckingUpdates;
    private string _updateCheckResult;

    /// <summary>
    /// Default to the moment of construction; AddSteuersatz keeps only the date part.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? neuerErmaessigtGueltigAb = DateTimeOffset.Now;
    [ObservableProperty] private DateTimeOffset? neuerNormalGueltigAb = DateTimeOffset.Now;
    [ObservableProperty] private string sicherungsStatus;
    [ObservableProperty] private string sicherungsFehler;

    public string AppVersion
    {
        get => _appVersion;
        set => SetProperty(ref _appVersion, value);
    }

    public string AssemblyVersion
    {
        get => _assemblyVersion;
        set => SetProperty(ref _assemblyVersion, value);
    }

    public string FileVersion
    {
        get => _fileVersion;
        set => SetProperty(ref _fileVersion, value);
    }

    public bool IsCheckingUpdates
    {
        get => _isCheckingUpdates;
        private set
        {
            // Notifies the command only when the value really changed, so the update button is
            // disabled while a check runs and enabled again afterwards.
            if (SetProperty(ref _isCheckingUpdates, value))
            {
                CheckUpdatesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string UpdateCheckResult
    {
        get => _updateCheckResult;
        set => SetProperty(ref _updateCheckResult, value);
    }

    public IAsyncRelayCommand SaveEigeneDatenAsyncCommand { get; }
    public IAsyncRelayCommand LoadEigeneDatenAsyncCommand { get; }
    public IAsyncRelayCommand CheckUpdatesCommand { get; }
    public IAsyncRelayCommand SicherungErstellenCommand { get; }
    public IAsyncRelayCommand SicherungWiederherstellenCommand { get; }

    public EigeneDatenViewModel(
        EigeneDatenStorageService storageService,
        IAppVersionService appVersionService,
        IAppUpdateService appUpdateService,
        VorlagenViewModel vorlagen = null,
        // _features optional: ohne ihn sind beide Tabs sichtbar.
        PersonalRechnung.Services.Features.IAppFeatureStateService features = null,
        PersonalRechnung.Services.Sicherung.IDatenSicherungService sicherung = null)
    {
        _storageService = storageService;
        _appVersionService = appVersionService;
        _appUpdateService = appUpdateService;
        Vorlagen = vorlagen;
        _features = features;
        _sicherung = sicherung;

        SaveEigeneDatenAsyncCommand = new AsyncRelayCommand(SaveEigeneDatenAsync);
        LoadEigeneDatenAsyncCommand = new AsyncRelayCommand(LoadEigeneDatenAsync);
        // The can-execute check reads IsCheckingUpdates, which keeps a second check from starting
        // while one is running.
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync, CanCheckUpdates);
        SicherungErstellenCommand = new AsyncRelayCommand(SicherungErstellenAsync, () => _sicherung != null);
        SicherungWiederherstellenCommand = new AsyncRelayCommand(SicherungWiederherstellenAsync, () => _sicherung != null);

        // Runs synchronously, so the version fields are filled before the view binds to them.
        LoadVersionInfo();

        // The returned task is not awaited, so the constructor continues while loading may still
        // run. When LoadEigeneDatenAsync assigns the loaded object, OnEigeneDatenChanged moves the
        // handlers to it.
        Init();
        // Wires the initial empty object, which the generated change hook never saw. This also
        // fills its dunning defaults and raises the dunning properties.
        SubscribeToEigeneDaten(EigeneDaten);
    }

    private void LoadVersionInfo()
    {
        var info = _appVersionService.GetVersionInfo();
        AppVersion = info.AppVersion;
        AssemblyVersion = info.AssemblyVersion;
        FileVersion = info.FileVersion;
    }

    private bool CanCheckUpdates() => !IsCheckingUpdates;

    /// <summary>
    /// The result text follows a fixed order: a progress text first, then the outcome. For example,
    /// an available update whose Version is blank shows the generic newer-version text inside the
    /// Update_Check_Available format, and "no update" shows the service message or, if that is
    /// blank, a default. Cancellation and other exceptions also end up in UpdateCheckResult. The
    /// finally block always re-enables the command.
    /// </summary>
    private async Task CheckUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            IsCheckingUpdates = true;
            UpdateCheckResult = AppText.Get("Update_Check_Checking");

            var status = await _appUpdateService.CheckForUpdatesAsync(ct);
            if (status.IsUpdateAvailable)
            {
                var version = string.IsNullOrWhiteSpace(status.Version) ? AppText.Get("Update_Check_NewerVersion") : status.Version;
                UpdateCheckResult = AppText.Format("Update_Check_Available", version);
            }
            else
            {
                UpdateCheckResult = string.IsNullOrWhiteSpace(status.Message) ? AppText.Get("Update_Check_None") : status.Message;
            }
        }
        catch (OperationCanceledException)
        {
            UpdateCheckResult = AppText.Get("Update_Check_Cancelled");
        }
        catch (Exception ex)
        {
            UpdateCheckResult = ex.Message;
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    private async Task Init()
    {
        await LoadEigeneDatenAsync();
    }

    /// <summary>
    /// Any code that AppLanguages does not report as supported becomes "de", so comparisons and
    /// option lookups only ever see supported codes.
    /// </summary>
    private static string NormalizeSprachCode(string code)
        => AppLanguages.IsSupported(code) ? code : "de";

    /// <summary>
    /// Fills dunning defaults before wiring, so the wrappers find all stages. Handlers go on the
    /// object, on its entry collection and on each existing entry. Raising the dunning properties
    /// afterwards makes bindings re-read from this object.
    /// </summary>
    private void SubscribeToEigeneDaten(EigeneDaten daten)
    {
        // Backfill für ältere Datenbestände, die vor dem Mahnwesen angelegt wurden.
        daten.EnsureMahnwesenDefaults();
        daten.PropertyChanged += EigeneDaten_PropertyChanged;
        daten.SubPropertyChanged += EigeneDaten_SubPropertyChanged;
        daten.SteuersatzEintraege.CollectionChanged += SteuersatzEintraege_CollectionChanged;
        SubscribeSteuersatzEntries(daten.SteuersatzEintraege);
        RaiseMahnPolicyPropertiesChanged();
    }

    /// <summary>
    /// Must remove exactly the handlers that SubscribeToEigeneDaten added; otherwise edits to a
    /// replaced object would still mark this editor dirty.
    /// </summary>
    private void UnsubscribeFromEigeneDaten(EigeneDaten daten)
    {
        daten.PropertyChanged -= EigeneDaten_PropertyChanged;
        daten.SubPropertyChanged -= EigeneDaten_SubPropertyChanged;
        daten.SteuersatzEintraege.CollectionChanged -= SteuersatzEintraege_CollectionChanged;
        UnsubscribeSteuersatzEntries(daten.SteuersatzEintraege);
    }

    /// <summary>
    /// Handlers follow the items the event lists as removed or added, so edits to entries added
    /// later are also tracked. Any collection change marks the editor dirty and recomputes today's
    /// rates, because an added or removed entry can change which one is valid.
    /// </summary>
    private void SteuersatzEintraege_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var item in e.OldItems.OfType<SteuersatzEintrag>())
            {
                item.PropertyChanged -= SteuersatzEintrag_PropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (var item in e.NewItems.OfType<SteuersatzEintrag>())
            {
                item.PropertyChanged += SteuersatzEintrag_PropertyChanged;
            }
        }

        HasUnsavedChanges = true;
        RefreshCurrentSteuersaetze();
    }

    /// <summary>
    /// Editing a single entry, such as its rate or validity dates, can change today's rate as well,
    /// so it triggers the same recomputation.
    /// </summary>
    private void SteuersatzEintrag_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        HasUnsavedChanges = true;
        RefreshCurrentSteuersaetze();
    }

    private void SubscribeSteuersatzEntries(IEnumerable<SteuersatzEintrag> eintraege)
    {
        foreach (var item in eintraege)
        {
            item.PropertyChanged += SteuersatzEintrag_PropertyChanged;
        }
    }

    private void UnsubscribeSteuersatzEntries(IEnumerable<SteuersatzEintrag> eintraege)
    {
        foreach (var item in eintraege)
        {
            item.PropertyChanged -= SteuersatzEintrag_PropertyChanged;
        }
    }

    /// <summary>
    /// Raised by EigeneDaten itself; any such event counts as an edit.
    /// </summary>
    private void EigeneDaten_SubPropertyChanged(object sender, EventArgs e)
    {
        HasUnsavedChanges = true;
    }

    private void EigeneDaten_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Change events under these four property names are ignored here, while any other property
        // name marks the editor dirty.
        if (e.PropertyName is nameof(EigeneDaten.Adresse)
            or nameof(EigeneDaten.Bankverbindung)
            or nameof(EigeneDaten.Steuerangaben)
            or nameof(EigeneDaten.Kontakt))
        {
            return;
        }

        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Assigning EigeneDaten runs OnEigeneDatenChanged, which unhooks the previous object and hooks
    /// the loaded one before the steps below run.
    /// </summary>
    private async Task LoadEigeneDatenAsync()
    {
        EigeneDaten = await _storageService.LoadAsync();
        EigeneDaten.EnsureMahnwesenDefaults();
        RefreshCurrentSteuersaetze();
        RaiseMahnPolicyPropertiesChanged();
        // Cleared last, after the refresh, because the refresh writes the current rate entries
        // back into EigeneDaten. Any dirty marking those writes cause through the handlers is
        // discarded here.
        HasUnsavedChanges = false;

        _gespeicherteSprachCode = NormalizeSprachCode(EigeneDaten.UiSprache);
        // FirstOrDefault yields null when no option carries the code, and
        // OnAusgewaehlteSpracheChanged ignores null.
        AusgewaehlteSprache = SprachOptionen.FirstOrDefault(o => o.Code == _gespeicherteSprachCode);
        SprachHinweis = null;
    }

    /// <summary>
    /// The language code is captured before saving. Example: the saved code is "de" and the user
    /// picked "en". After the save the two normalized codes differ, so the restart hint appears,
    /// and "en" becomes the new baseline. The dirty flag is cleared only after SaveAsync completes.
    /// </summary>
    private async Task SaveEigeneDatenAsync()
    {
        // Sicherheitsnetz: falls das Objekt ausnahmsweise ohne Initialisierer angelegt wurde.
        EigeneDaten.EnsureMahnwesenDefaults();
        var sprachVorher = _gespeicherteSprachCode;
        await _storageService.SaveAsync(EigeneDaten);
        RefreshCurrentSteuersaetze();
        RaiseMahnPolicyPropertiesChanged();
        // Cleared after the refresh for the same reason as in LoadEigeneDatenAsync.
        HasUnsavedChanges = false;

        // Vorlagen-Theme mit neuen Eigene-Daten-Werten neu rendern.
        if (Vorlagen is not null)
            await Vorlagen.LadeAsync();

        var sprachNachher = NormalizeSprachCode(EigeneDaten.UiSprache);
        // Ordinal comparison of two normalized codes; an unchanged language leaves any earlier
        // hint as it was.
        if (!string.Equals(sprachVorher, sprachNachher, StringComparison.Ordinal))
        {
            SprachHinweis = AppText.Get("Ui_Language_RestartHint");
        }

        _gespeicherteSprachCode = sprachNachher;
    }

    /// <summary>
    /// Generated hook that runs after each replacement of EigeneDaten. The old object is null only
    /// when nothing was assigned before.
    /// </summary>
    partial void OnEigeneDatenChanged(EigeneDaten oldValue, EigeneDaten newValue)
    {
        if (oldValue != null)
        {
            UnsubscribeFromEigeneDaten(oldValue);
        }

        SubscribeToEigeneDaten(newValue);
    }

    /// <summary>
    /// Writes back only a differing normalized code, so selecting the option that already matches
    /// does not raise a change on EigeneDaten and does not mark it dirty.
    /// </summary>
    partial void OnAusgewaehlteSpracheChanged(UiSpracheOption value)
    {
        if (value == null)
        {
            return;
        }

        var code = NormalizeSprachCode(value.Code);
        if (!string.Equals(EigeneDaten.UiSprache, code, StringComparison.Ordinal))
        {
            EigeneDaten.UiSprache = code;
        }
    }

    /// <summary>
    /// The legal maximum rates derive from the base rate. Changing it therefore re-raises both
    /// maxima, both exceed warnings and the not-set warning.
    /// </summary>
    public decimal MahnBasiszinsProzent
    {
        get => EigeneDaten.MahnPolicy.BasiszinsProzent;
        set
        {
            if (EigeneDaten.MahnPolicy.BasiszinsProzent == value)
            {
                return;
            }

            EigeneDaten.MahnPolicy.BasiszinsProzent = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(BasiszinsNichtGesetzt));
            OnPropertyChanged(nameof(MahnVerzugszinsMaxVerbraucher));
            OnPropertyChanged(nameof(MahnVerzugszinsMaxHandel));
            OnPropertyChanged(nameof(MahnVerzugszinsVerbraucherUeberschreitet));
            OnPropertyChanged(nameof(MahnVerzugszinsHandelUeberschreitet));
        }
    }

    /// <summary>
    /// Each dunning wrapper writes straight into EigeneDaten.MahnPolicy. The policy's own events
    /// are not subscribed, so the wrapper sets the dirty flag itself.
    /// </summary>
    public DateOnly? MahnBasiszinsGueltigAb
    {
        get => EigeneDaten.MahnPolicy.BasiszinsGueltigAb;
        set
        {
            if (EigeneDaten.MahnPolicy.BasiszinsGueltigAb == value)
            {
                return;
            }

            EigeneDaten.MahnPolicy.BasiszinsGueltigAb = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public string MahnBasiszinsQuelle
    {
        get => EigeneDaten.MahnPolicy.BasiszinsQuelle;
        set
        {
            if (EigeneDaten.MahnPolicy.BasiszinsQuelle == value)
            {
                return;
            }

            EigeneDaten.MahnPolicy.BasiszinsQuelle = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    /// <summary>Zeigt einen Warnhinweis, solange der Basiszinssatz nicht aktiv ist.</summary>
    public bool BasiszinsNichtGesetzt => !EigeneDaten.MahnPolicy.HatBasiszins;

    /// <summary>
    /// Also re-raises its exceed warning, which compares this value with the consumer maximum.
    /// </summary>
    public decimal? MahnVerzugszinsVerbraucherProzent
    {
        get => EigeneDaten.MahnPolicy.VerzugszinsVerbraucherProzent;
        set
        {
            if (EigeneDaten.MahnPolicy.VerzugszinsVerbraucherProzent == value)
            {
                return;
            }

            EigeneDaten.MahnPolicy.VerzugszinsVerbraucherProzent = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MahnVerzugszinsVerbraucherUeberschreitet));
        }
    }

    /// <summary>
    /// Also re-raises its exceed warning, which compares this value with the trade maximum.
    /// </summary>
    public decimal? MahnVerzugszinsHandelProzent
    {
        get => EigeneDaten.MahnPolicy.VerzugszinsHandelProzent;
        set
        {
            if (EigeneDaten.MahnPolicy.VerzugszinsHandelProzent == value)
            {
                return;
            }

            EigeneDaten.MahnPolicy.VerzugszinsHandelProzent = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MahnVerzugszinsHandelUeberschreitet));
        }
    }

    /// <summary>
    /// The false argument selects the consumer case and true the trade case; both values come from
    /// the policy.
    /// </summary>
    public decimal MahnVerzugszinsMaxVerbraucher => EigeneDaten.MahnPolicy.GesetzlicherVerzugszinsProzent(false);

    public decimal MahnVerzugszinsMaxHandel => EigeneDaten.MahnPolicy.GesetzlicherVerzugszinsProzent(true);

    /// <summary>Warnhinweis, wenn der angesetzte Verzugszinssatz (Verbraucher) die gesetzliche Grenze überschreitet.</summary>
    public bool MahnVerzugszinsVerbraucherUeberschreitet =>
        MahnVerzugszinsVerbraucherProzent.HasValue && MahnVerzugszinsVerbraucherProzent.Value > MahnVerzugszinsMaxVerbraucher;

    /// <summary>
    /// A null rate never counts as exceeding. Example: a trade rate of 12 against a computed
    /// maximum of 10 shows the warning, while a null rate does not.
    /// </summary>
    public bool MahnVerzugszinsHandelUeberschreitet =>
        MahnVerzugszinsHandelProzent.HasValue && MahnVerzugszinsHandelProzent.Value > MahnVerzugszinsMaxHandel;

    // Mahnstufen-Defaults (Stufe0/Erinnerung, 1/Mahnung 1, 2/Mahnung 2, 3/Mahnung 3):
    // Staffelung in Tagen nach Fälligkeit je Stufe, Pauschale je Stufe, Textbaustein je Stufe.
    public int MahnTageZahlungserinnerung
    {
        // Getters and setters go through GetMahnStufe, so a missing stage is filled with defaults
        // before it is read or written.
        get => GetMahnStufe(Mahnstufe.Zahlungserinnerung).TageNachFaelligkeit;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Zahlungserinnerung);
            // Negative day counts are clamped to 0. Example: entering -5 when the stored value is
            // already 0 changes nothing and raises no notification.
            var normalisiert = Math.Max(0, value);
            if (stufe.TageNachFaelligkeit == normalisiert)
            {
                return;
            }

            stufe.TageNachFaelligkeit = normalisiert;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public decimal MahnGebuehrZahlungserinnerung
    {
        get => GetMahnStufe(Mahnstufe.Zahlungserinnerung).Gebuehr;
        set
        {
            // Fees are stored as entered, with no clamping, unlike the day counts.
            var stufe = GetMahnStufe(Mahnstufe.Zahlungserinnerung);
            if (stufe.Gebuehr == value)
            {
                return;
            }

            stufe.Gebuehr = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public int MahnTageMahnung1
    {
        get => GetMahnStufe(Mahnstufe.Mahnung1).TageNachFaelligkeit;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung1);
            var normalisiert = Math.Max(0, value);
            if (stufe.TageNachFaelligkeit == normalisiert)
            {
                return;
            }

            stufe.TageNachFaelligkeit = normalisiert;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public decimal MahnGebuehrMahnung1
    {
        get => GetMahnStufe(Mahnstufe.Mahnung1).Gebuehr;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung1);
            if (stufe.Gebuehr == value)
            {
                return;
            }

            stufe.Gebuehr = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public int MahnTageMahnung2
    {
        get => GetMahnStufe(Mahnstufe.Mahnung2).TageNachFaelligkeit;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung2);
            var normalisiert = Math.Max(0, value);
            if (stufe.TageNachFaelligkeit == normalisiert)
            {
                return;
            }

            stufe.TageNachFaelligkeit = normalisiert;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public decimal MahnGebuehrMahnung2
    {
        get => GetMahnStufe(Mahnstufe.Mahnung2).Gebuehr;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung2);
            if (stufe.Gebuehr == value)
            {
                return;
            }

            stufe.Gebuehr = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public int MahnTageMahnung3
    {
        get => GetMahnStufe(Mahnstufe.Mahnung3).TageNachFaelligkeit;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung3);
            var normalisiert = Math.Max(0, value);
            if (stufe.TageNachFaelligkeit == normalisiert)
            {
                return;
            }

            stufe.TageNachFaelligkeit = normalisiert;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public decimal MahnGebuehrMahnung3
    {
        get => GetMahnStufe(Mahnstufe.Mahnung3).Gebuehr;
        set
        {
            var stufe = GetMahnStufe(Mahnstufe.Mahnung3);
            if (stufe.Gebuehr == value)
            {
                return;
            }

            stufe.Gebuehr = value;
            HasUnsavedChanges = true;
            OnPropertyChanged();
        }
    }

    public string MahnTextbausteinZahlungserinnerung
    {
        get => GetMahnTextbaustein(Mahnstufe.Zahlungserinnerung);
        set => SetMahnTextbaustein(Mahnstufe.Zahlungserinnerung, value);
    }

    public string MahnTextbausteinMahnung1
    {
        get => GetMahnTextbaustein(Mahnstufe.Mahnung1);
        set => SetMahnTextbaustein(Mahnstufe.Mahnung1, value);
    }

    public string MahnTextbausteinMahnung2
    {
        get => GetMahnTextbaustein(Mahnstufe.Mahnung2);
        set => SetMahnTextbaustein(Mahnstufe.Mahnung2, value);
    }

    public string MahnTextbausteinMahnung3
    {
        get => GetMahnTextbaustein(Mahnstufe.Mahnung3);
        set => SetMahnTextbaustein(Mahnstufe.Mahnung3, value);
    }

    private string GetMahnTextbaustein(Mahnstufe stufe) => GetMahnStufe(stufe).Textbaustein;

    /// <summary>
    /// CallerMemberName fills in the calling wrapper's name, so each text-block property raises its
    /// own change notification. An ordinal comparison means that a difference in case alone counts
    /// as an edit.
    /// </summary>
    private void SetMahnTextbaustein(Mahnstufe stufe, string value, [CallerMemberName] string propertyName = null)
    {
        var einstellung = GetMahnStufe(stufe);
        if (string.Equals(einstellung.Textbaustein, value, StringComparison.Ordinal))
        {
            return;
        }

        einstellung.Textbaustein = value;
        HasUnsavedChanges = true;
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// The RelayCommand attribute generates a command that runs this method.
    /// </summary>
    [RelayCommand]
    private void AddErmaessigtSteuersatz()
    {
        AddSteuersatz(SteuerKategorie.ErmaessigterSteuersatz, NeuerErmaessigtProzentsatz, NeuerErmaessigtGueltigAb);
    }

    [RelayCommand]
    private void AddNormalSteuersatz()
    {
        AddSteuersatz(SteuerKategorie.StandardSteuersatz, NeuerNormalProzentsatz, NeuerNormalGueltigAb);
    }

    /// <summary>
    /// Uses the date part of the chosen value, or today if none is set. The new entry is
    /// open-ended, and earlier entries of the same category are not closed. FindCurrentSteuersatz
    /// copes with overlaps by taking the latest start date. Example: a 19 entry from last year and
    /// a 21 entry from today leave 21 as current.
    /// </summary>
    private void AddSteuersatz(SteuerKategorie kategorie, decimal prozentsatz, DateTimeOffset? gueltigAb)
    {
        var stichtag = gueltigAb.HasValue ? gueltigAb.Value.Date : DateTime.Today;
        var eintrag = new SteuersatzEintrag
        {
            Kategorie = kategorie,
            Prozentsatz = prozentsatz,
            GueltigAb = DateOnly.FromDateTime(stichtag),
            GueltigBis = null
        };

        EigeneDaten.SteuersatzEintraege.Add(eintrag);
        HasUnsavedChanges = true;
        RefreshCurrentSteuersaetze();
    }

    /// <summary>
    /// Evaluated against today's local date, so the result can change from day to day without any
    /// edit. Display values fall back to 7 and 19, but EigeneDaten receives null for a category
    /// that has no valid entry.
    /// </summary>
    private void RefreshCurrentSteuersaetze()
    {
        var stichtag = DateOnly.FromDateTime(DateTime.Today);
        var ermaessigt = FindCurrentSteuersatz(stichtag, SteuerKategorie.ErmaessigterSteuersatz);
        var normal = FindCurrentSteuersatz(stichtag, SteuerKategorie.StandardSteuersatz);

        AktuellerErmaessigtProzentsatz = ermaessigt?.Prozentsatz ?? 7m;
        AktuellerNormalProzentsatz = normal?.Prozentsatz ?? 19m;

        EigeneDaten.ErmaessigtSteuersatz = ermaessigt;
        EigeneDaten.StandardSteuersatz = normal;
    }

    /// <summary>
    /// An entry qualifies if it has started and either has no end or ends today or later, so the
    /// end date is inclusive. Among qualifying entries the latest start wins. Because the LINQ
    /// ordering is stable, ties on the start date go to the entry that comes first in the
    /// collection.
    /// </summary>
    private SteuersatzEintrag FindCurrentSteuersatz(DateOnly stichtag, SteuerKategorie kategorie)
    {
        return EigeneDaten.SteuersatzEintraege
            .Where(x => x.Kategorie == kategorie && x.GueltigAb <= stichtag && (x.GueltigBis == null || x.GueltigBis >= stichtag))
            .OrderByDescending(x => x.GueltigAb)
            .FirstOrDefault();
    }

    /// <summary>
    /// Calls EnsureMahnwesenDefaults on every access, so the stage wrappers work even on an object
    /// whose policy was never initialized.
    /// </summary>
    private MahnPolicyStufeEinstellung GetMahnStufe(Mahnstufe stufe)
    {
        EigeneDaten.EnsureMahnwesenDefaults();
        return EigeneDaten.MahnPolicy.GetStufe(stufe);
    }

    /// <summary>
    /// Raised after any replacement, load or save, because all of these wrappers read through the
    /// current EigeneDaten instance rather than storing values of their own.
    /// </summary>
    private void RaiseMahnPolicyPropertiesChanged()
    {
        OnPropertyChanged(nameof(MahnBasiszinsProzent));
        OnPropertyChanged(nameof(MahnBasiszinsGueltigAb));
        OnPropertyChanged(nameof(MahnBasiszinsQuelle));
        OnPropertyChanged(nameof(BasiszinsNichtGesetzt));
        OnPropertyChanged(nameof(MahnVerzugszinsVerbraucherProzent));
        OnPropertyChanged(nameof(MahnVerzugszinsHandelProzent));
        OnPropertyChanged(nameof(MahnVerzugszinsMaxVerbraucher));
        OnPropertyChanged(nameof(MahnVerzugszinsMaxHandel));
        OnPropertyChanged(nameof(MahnVerzugszinsVerbraucherUeberschreitet));
        OnPropertyChanged(nameof(MahnVerzugszinsHandelUeberschreitet));
        OnPropertyChanged(nameof(MahnTageZahlungserinnerung));
        OnPropertyChanged(nameof(MahnGebuehrZahlungserinnerung));
        OnPropertyChanged(nameof(MahnTageMahnung1));
        OnPropertyChanged(nameof(MahnGebuehrMahnung1));
        OnPropertyChanged(nameof(MahnTageMahnung2));
        OnPropertyChanged(nameof(MahnGebuehrMahnung2));
        OnPropertyChanged(nameof(MahnTageMahnung3));
        OnPropertyChanged(nameof(MahnGebuehrMahnung3));
        OnPropertyChanged(nameof(MahnTextbausteinZahlungserinnerung));
        OnPropertyChanged(nameof(MahnTextbausteinMahnung1));
        OnPropertyChanged(nameof(MahnTextbausteinMahnung2));
        OnPropertyChanged(nameof(MahnTextbausteinMahnung3));
    }

    // === Datensicherung ===
    private static Avalonia.Controls.Window Hauptfenster
        => (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Returns null when there is no desktop main window, when the user cancels, or when the chosen
    /// file has no local path. The suggested name carries a timestamp down to the minute.
    /// </summary>
    private static async Task<string> WaehleSicherungszielAsync()
    {
        var storage = Hauptfenster?.StorageProvider;
        if (storage is null) return null;
        var ziel = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = AppText.Get("Ui_Sicherung_Pick_Ziel"),
            SuggestedFileName = $"{Branding.BrandName}-Sicherung-{DateTime.Now:yyyyMMdd-HHmm}.json",
            DefaultExtension = "json",
            FileTypeChoices = new[] { new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } } }
        });
        return ziel?.TryGetLocalPath();
    }

    /// <summary>
    /// Only one file can be picked. An empty result or a non-local file gives null, which the
    /// caller treats as a cancel.
    /// </summary>
    private static async Task<string> WaehleSicherungsquelleAsync()
    {
        var storage = Hauptfenster?.StorageProvider;
        if (storage is null) return null;
        var dateien = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = AppText.Get("Ui_Sicherung_Pick_Quelle"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } } }
        });
        return dateien.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Clears the previous error first. Cancelling the picker leaves the earlier status text in
    /// place. Export errors appear in SicherungsFehler instead of propagating.
    /// </summary>
    private async Task SicherungErstellenAsync()
    {
        if (_sicherung == null)
        {
            return;
        }

        try
        {
            SicherungsFehler = null;
            var ziel = await WaehleSicherungszielAsync();
            if (ziel == null)
            {
                return;
            }

            var dok = await _sicherung.ExportiereAsync(ziel);
            SicherungsStatus = AppText.Format("Ui_Sicherung_Status_Erstellt", dok.Datensaetze, ziel);
        }
        catch (Exception ex)
        {
            SicherungsFehler = ex.Message;
        }
    }

    /// <summary>
    /// After the import the data is reloaded, which replaces EigeneDaten and clears the dirty flag,
    /// so unsaved edits in the editor are dropped. An error during the import or the reload is
    /// shown in SicherungsFehler and the status stays unchanged.
    /// </summary>
    private async Task SicherungWiederherstellenAsync()
    {
        if (_sicherung == null)
        {
            return;
        }

        try
        {
            SicherungsFehler = null;
            var quelle = await WaehleSicherungsquelleAsync();
            if (quelle == null)
            {
                return;
            }

            var ergebnis = await _sicherung.ImportiereAsync(quelle);
            // Eigene Daten im Editor neu laden, damit der Restore sichtbar wird.
            await LoadEigeneDatenAsync();
            SicherungsStatus = AppText.Format("Ui_Sicherung_Status_Wiederhergestellt", ergebnis.Datensaetze);
        }
        catch (Exception ex)
        {
            SicherungsFehler = ex.Message;
        }
    }

    // === IEditorMitDirtyGuard ===
    public bool IsDirty => HasUnsavedChanges;

    public string DirtyEditorTitel => AppText.Get("Ui_OwnData_Title");

    /// <summary>
    /// Returns true at once when nothing is pending. Otherwise it runs the save command and reports
    /// success by whether the save cleared the dirty flag.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TrySpeichernAsync()
    {
        if (!HasUnsavedChanges) return true;
        await SaveEigeneDatenAsyncCommand.ExecuteAsync(null);
        return !HasUnsavedChanges;
    }

    /// <summary>
    /// Only clears the flag. The edited values stay in the EigeneDaten instance until the next load
    /// replaces it.
    /// </summary>
    public void Verwerfen()
    {
        HasUnsavedChanges = false;
    }
}
