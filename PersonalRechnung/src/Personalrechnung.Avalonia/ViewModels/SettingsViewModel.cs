/*
 * Backs the settings view: theme choice, menu position, opening the data and export folders, and
 * the master-data duplicate cleanup. The constructor copies the stored theme and the main view
 * model's menu orientation into paired boolean flags, and the commands write each new choice back
 * to persistence or to the MainViewModel. Feature-state changes re-raise the edition-dependent
 * properties. All services are optional and null-checked, so the parameterless constructor yields
 * a working instance whose service-dependent actions simply do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel for settings view.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase {
    // Pager-Zustände der Stammdaten-Grids.
    public PagerState CustomerPagerState { get; } = new PagerState();
    public PagerState ArtikelPagerState { get; } = new PagerState();
    public PagerState RechnungPagerState { get; } = new PagerState();

    private readonly ThemeSettingsService? _themeSettings;
    private readonly MainViewModel? _main;
    private readonly IAppFeatureStateService? _features;
    private readonly StammdublettenService? _stammdublettenService;

    /// <summary>
    /// Passes null for every service, so the theme falls back to System and the menu to the left
    /// position.
    /// </summary>
    public SettingsViewModel()
            : this(null, null, null, null) {
    }

    /// <param name="themeSettings">Lokale Theme-Persistenz; im Design optional ohne Service.</param>
    /// <param name="main">MainViewModel für die Menüeinstellorte; im Design optional.</param>
    public SettingsViewModel(
            ThemeSettingsService? themeSettings = null,
            MainViewModel? main = null,
            IAppFeatureStateService? features = null,
            StammdublettenService? stammdublettenService = null) {
        _themeSettings = themeSettings;
        _main = main;
        _features = features;
        _stammdublettenService = stammdublettenService;

        // Exactly one of the three theme flags ends up true, matching the loaded or default
        // preference.
        ThemePreference aktuell = _themeSettings?.Load() ?? ThemePreference.System;
        IsThemeSystem = aktuell == ThemePreference.System;
        IsThemeLight = aktuell == ThemePreference.Light;
        IsThemeDark = aktuell == ThemePreference.Dark;

        // Aktuelle Menüe-Position aus dem MainViewModel spiegeln.
        bool horizontal = _main?.IsMenuHorizontal ?? false;
        // The two menu flags are kept opposite so that the dialog's two choices never both appear
        // selected.
        IstMenueOben = horizontal;
        IstMenueLinks = !horizontal;

        if (_features != null) {
            _features.Changed += OnFeatureStateChanged;
        }
    }

    /// <summary>
    /// HatBezahlteEdition and ZeigtDublettenHinweis are computed without backing fields, so
    /// bindings only refresh when these notifications are raised by hand.
    /// </summary>
    private void OnFeatureStateChanged(object? sender, EventArgs e) {
        OnPropertyChanged(nameof(HatBezahlteEdition));
        OnPropertyChanged(nameof(ZeigtDublettenHinweis));
        DublettenPruefenCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Updates the flags, then persists the choice if a service exists, and then applies it through
    /// the static Apply. Apply therefore runs even when no persistence service was given.
    /// </summary>
    private void ApplyTheme(ThemePreference preference) {
        IsThemeSystem = preference == ThemePreference.System;
        IsThemeLight = preference == ThemePreference.Light;
        IsThemeDark = preference == ThemePreference.Dark;
        _themeSettings?.Save(preference);
        ThemeSettingsService.Apply(preference);
    }

    [RelayCommand] private void SetThemeSystem() => ApplyTheme(ThemePreference.System);
    [RelayCommand] private void SetThemeLight() => ApplyTheme(ThemePreference.Light);
    [RelayCommand] private void SetThemeDark() => ApplyTheme(ThemePreference.Dark);

    /// <summary>
    /// The MainViewModel owns the actual layout; without it only the dialog's own selection
    /// changes.
    /// </summary>
    [RelayCommand] private void SetMenueOben() {
        IstMenueOben = true;
        IstMenueLinks = false;
        if (_main != null) {
            _main.IsMenuHorizontal = true;
        }
    }

    [RelayCommand] private void SetMenueLinks() {
        IstMenueOben = false;
        IstMenueLinks = true;
        if (_main != null) {
            _main.IsMenuHorizontal = false;
        }
    }

    /// <summary>Datenordner-Pfad (Datenbank und Profile) für die Anzeige im Einstellungsdialog.</summary>
    public string Datenordner => AppStoragePaths.GetDataFolder();

    /// <summary>Tatsächlicher Ordner für über die Einstellungen exportierte PDFs.</summary>
    public string ExportOrdner => PdfSavePathService.GetDefaultFolder();

    [RelayCommand]
    private void DatenordnerOeffnen() => OrdnerOeffnen(Datenordner);

    [RelayCommand]
    private void ExportOrdnerOeffnen() => OrdnerOeffnen(ExportOrdner);

    /// <summary>
    /// A blank or missing path, for example an export folder not yet created, returns without
    /// starting any process.
    /// </summary>
    private static void OrdnerOeffnen(string? pfad) {
        if (string.IsNullOrWhiteSpace(pfad) || !Directory.Exists(pfad)) {
            return;
        }

        // UseShellExecute lets the operating system open a directory path in its file manager; any
        // failure to start it is swallowed.
        try {
            // Ordner über die Shell des Betriebssystems im Datei-Manager öffnen.
            Process.Start(new ProcessStartInfo { FileName = pfad, UseShellExecute = true });
        } catch {
            // Kein Datei-Manager verfügbar – still ignorieren.
        }
    }

    /// <summary>Bezahlte Versions-Edition aktiv?</summary>
    public bool HatBezahlteEdition =>
        _features?.Edition is AppEdition.StudentGetaetigt or AppEdition.FachkraftGetaetigt;

    /// <summary>Kostenlose Ausgabe: Hinweis statt aktiver Bereinigungsaktion.</summary>
    public bool ZeigtDublettenHinweis => !HatBezahlteEdition;

    [RelayCommand]
    private async Task DublettenPruefenAsync() {
        // The IstLaeuft guard stops a second dialog from opening while one is still running.
        if (_stammdublettenService == null || IstLaeuft) {
            return;
        }
        IstLaeuft = true;
        // Clearing the message first prevents a result from an earlier run from staying visible.
        StatusMeldung = null;
        try {
            // The success text is shown only when the dialog reports true; otherwise the message
            // stays empty.
            if (await StammdublettenDialog.ShowAsync(_stammdublettenService)) {
                StatusMeldung = AppText.Get("Stammdubletten_Erledigt");
            }
        } catch (Exception ex) {
            StatusMeldung = AppText.Format("Ui_Settings_Dubletten_Fehler", ex.Message);
        } finally {
            // Resets the running flag even after an exception, so the check can be started again.
            IstLaeuft = false;
        }
    }

    [ObservableProperty] private bool isThemeSystem;
    [ObservableProperty] private bool isThemeLight;
    [ObservableProperty] private bool isThemeDark;

    // Position der Menüleiste (aktuelle Auswahl im Dialog).
    [ObservableProperty] private bool istMenueOben;
    [ObservableProperty] private bool istMenueLinks;

    // Bereinigung der Stammdaten-Dubletten (Abschnitt „Datenbereinigung").
    [ObservableProperty] private string? statusMeldung;
    /// <summary>
    /// True only while DublettenPruefenAsync is in progress.
    /// </summary>
    [ObservableProperty] private bool istLaeuft;
}
