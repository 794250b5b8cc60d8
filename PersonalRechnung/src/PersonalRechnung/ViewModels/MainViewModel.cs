/*
 * Acts as the main window's shell. It builds the navigation and footer menus from the current
 * edition and visible modules, and swaps `CurrentView` for a view model made by a type-keyed
 * factory table. Menu selection, menu commands and edition changes all go through one dirty-editor
 * guard, which can veto leaving an editor and roll the selection back. Static request delegates,
 * bound to the most recently built instance, let other views open invoices, payments and the
 * customer, article and account editors. It also checks for app updates, installs them through a
 * command, and mirrors the result in a footer menu entry. When the edition is upgraded, it
 * rebuilds the menu and offers a follow-up assistant for master data.
 */
using System.Windows.Input;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.ViewModels.Editoren;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace PersonalRechnung.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// These static entry points are set by each constructor, so the most recently built
        /// instance handles them. They are null until the first MainViewModel exists, and callers
        /// can reach navigation without holding a reference to the shell.
        /// </summary>
        public static Action<Rechnung>? ShowInvoiceDisplayRequest { get; set; }
        public static Action<Rechnung>? ShowPaymentCaptureRequest { get; set; }
        public static Action? ShowPaymentAssignmentRequest { get; set; }
        public static Action<Rechnung>? ShowRechnungCreateRequest { get; set; }
        public static Func<Kunde, Task>? ShowKundeEditorRequest { get; set; }
        public static Action<Artikel>? ShowArtikelEditorRequest { get; set; }
        /// <summary>
        /// Receives the id of the account to select, not an account object.
        /// </summary>
        public static Action<Guid>? ShowKontoEditorRequest { get; set; }

        // Navigation nutzt die Klasse NavMenuItem
        public ObservableCollection<NavMenuItem> MenuItems { get; } = new();
        /// <summary>
        /// Filled by LoadMenuItems after the main items. NavigateMenuItem handles entries from both
        /// collections in the same way.
        /// </summary>
        public ObservableCollection<NavMenuItem> FooterMenuItems { get; } = new();

        /// <summary>
        /// Setting a NavMenuItem here starts navigation through OnSelectedItemChanged, unless
        /// _auswahlWirdZurueckgesetzt is set. A null value (used by RebuildMenu) starts nothing.
        /// </summary>
        [ObservableProperty]
        private object? _selectedItem;

        /// <summary>
        /// The content currently shown. It is replaced by menu navigation, by the request handlers
        /// and by the save/cancel callbacks of the editors.
        /// </summary>
        [ObservableProperty]
        private ViewModelBase? _currentView;

        /// <summary>
        /// Changes raise notifications for the two derived navigation-view flags through
        /// OnIsMenuHorizontalChanged.
        /// </summary>
        [ObservableProperty]
        private bool isMenuHorizontal;

        /// <summary>
        /// The menu item whose view was last shown successfully. It is the target for rolling back
        /// the selection when the dirty guard refuses to leave. While it is still null, a rollback
        /// clears the selection.
        /// </summary>
        private NavMenuItem? _lastNavigationItem;
        /// <summary>
        /// True only while ActivateMenuItemAsync writes the previous item back into SelectedItem.
        /// This stops the write from starting another navigation.
        /// </summary>
        private bool _auswahlWirdZurueckgesetzt;
        /// <summary>
        /// The footer update entry, created anew by each LoadMenuItems call. The change hooks for
        /// IsUpdateAvailable and UpdateButtonText keep its visibility and title in step.
        /// </summary>
        private NavMenuItem? _updateMenuItem;
        private readonly IKontoService _kontoService;
        private readonly IFeatureGate _featureGate;
        private readonly IAppFeatureStateService _features;
        /// <summary>
        /// The edition seen at the last feature change. OnFeatureStateChanged compares it with the
        /// new edition to detect an upgrade.
        /// </summary>
        private AppEdition _letzteEdition;
        /// <summary>
        /// Prevents a second master-data assistant from starting while one is still running. It is
        /// cleared in the assistant's finally block.
        /// </summary>
        private bool _uebernahmeAssistentLaeuft;
        /// <summary>
        /// May be null when no update service is registered. Checking and installing then return
        /// without doing anything.
        /// </summary>
        private readonly IAppUpdateService? _appUpdateService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ThemeSettingsService _themeSettingsService;
        /// <summary>
        /// Maps a view-model type to a function that creates a fresh view. Menu activation and
        /// several request handlers look types up here, and a type with no entry makes the item do
        /// nothing.
        /// </summary>
        private readonly Dictionary<Type, Func<ViewModelBase>> _viewFactory;

        /// <summary>
        /// The generated setter makes InstallUpdateCommand re-evaluate CanInstallUpdate, and
        /// OnIsUpdateAvailableChanged shows or hides the footer entry.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
        private bool isUpdateAvailable;

        [ObservableProperty]
        private string? updateStatusMessage;

        /// <summary>
        /// True for the duration of a download. Through CanInstallUpdate this disables the install
        /// command, so a second install cannot start in parallel.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
        private bool isUpdating;

        /// <summary>
        /// Starts with the generic text and gains the version once a check reports one.
        /// OnUpdateButtonTextChanged copies it to the footer entry.
        /// </summary>
        [ObservableProperty]
        private string updateButtonText = AppText.Get("Update_Button_Available");

        // Parameterloser Konstruktor für XAML-Kompatibilität (Vorschau, Design-Time)
        public MainViewModel() : this(CreateFallbackServiceProvider())
        {
        }

        /// <summary>
        /// Bound to the "New" child of the customers menu entry. It is also called again after
        /// saving a new customer to chain further new customers.
        /// </summary>
        [RelayCommand]
        private void OpenKundeNeu()
        {
            // With a null customer there is no await before CurrentView is set, so the editor
            // appears synchronously even though the task is discarded.
            _ = OpenKundeEditorAsync(null);
        }

        /// <summary>
        /// Shows the customer editor for a new customer (null) or an existing one. The callback
        /// decides where to go after save or cancel: cancel always returns to the customer list, a
        /// saved new customer leads to the contact-person prompt, and a saved existing customer
        /// returns to the list.
        /// </summary>
        private async Task OpenKundeEditorAsync(Kunde? kunde)
        {
            // GetRequiredService throws if the service is not registered, before any view changes.
            var kundenService = _serviceProvider.GetRequiredService<IKundenService>();
            var istNeu = kunde == null;

            // Bestehende Kunden für den Editor separat über GetForEditAsync nachladen;
            // schlägt das fehl, wird der übergebene Kunde verwendet.
            Kunde? editKunde = kunde;
            if (!istNeu && kunde != null)
            {
                try
                {
                    var mitKontakten = await kundenService.GetForEditAsync(kunde.Id);
                    // A null result also keeps the customer that was passed in.
                    if (mitKontakten != null)
                    {
                        editKunde = mitKontakten;
                    }
                }
                catch { }
            }

            // istNeu is captured before the editor opens, so the callback branches on whether the
            // editor started with a new customer, not on the saved object.
            CurrentView = new KundeEditViewModel(
                kundenService,
                editKunde,
                (gespeichert, gespeicherterKunde) =>
                {
                    if (!gespeichert || gespeicherterKunde == null)
                    {
                        // Abbruch — egal ob neu oder bearbeitet: zurück zum Kundenstamm.
                        CurrentView = Resolve<CustomersViewModel>();
                        return;
                    }

                    if (istNeu)
                    {
                        // Frisch angelegt → nachfragen, ob Ansprechpartner angelegt
                        // werden sollen.
                        _ = NachKundenSpeicherungAsync(kundenService, gespeicherterKunde);
                    }
                    else
                    {
                        // Bereits bestehender Kunde bearbeitet → direkt zurück.
                        CurrentView = Resolve<CustomersViewModel>();
                    }
                });
        }

        /// <summary>
        /// Runs after a new customer is saved. The dialog choice decides whether the contact
        /// manager opens, whether another new customer is started, or whether the customer list is
        /// shown. Any exception from the dialogs ends on the customer list, so the shell is never
        /// left on a closed editor.
        /// </summary>
        private async Task NachKundenSpeicherungAsync(IKundenService kundenService, Kunde kunde)
        {
            try
            {
                var wahl = await KundenFlowDialog.AskAnsprechpartnerAsync(kunde.Name);
                switch (wahl)
                {
                    case KundenAnsprechpartnerWahl.Ja:
                        // Zuerst den Kundenstamm zeigen, dann den Kontakt-Manager öffnen;
                        // wird dort "Neuer Kunde" gewählt, folgt der Editor für den Folgekunden.
                        CurrentView = Resolve<CustomersViewModel>();
                        // The result may be null, for example when the manager closes without a
                        // choice. The ?. then makes the comparison false, and the customer list
                        // stays visible.
                        var managerAusgang = await KontaktManagerDialog.ShowAsync(kundenService, kunde, neuerKundeKontext: true);
                        if (managerAusgang?.Ergebnis == KontaktManagerErgebnis.NeuerKunde)
                        {
                            // Starts another editor round, so the user can create several
                            // customers one after another.
                            OpenKundeNeu();
                        }
                        break;

                    case KundenAnsprechpartnerWahl.NeuerKunde:
                        OpenKundeNeu();
                        break;

                    // Covers declining and any other result, including values added to the enum
                    // later.
                    default:
                        CurrentView = Resolve<CustomersViewModel>();
                        break;
                }
            }
            catch
            {
                CurrentView = Resolve<CustomersViewModel>();
            }
        }

        /// <summary>
        /// Bound to the "New" child of the articles menu entry.
        /// </summary>
        [RelayCommand]
        private void OpenArtikelNeu()
        {
            OpenArtikelEditor(null);
        }

        /// <summary>
        /// A null article opens the editor for a new article. The callback ignores both of its
        /// arguments, so saving and cancelling both return to a fresh article list.
        /// </summary>
        private void OpenArtikelEditor(Artikel? artikel)
        {
            var artikelService = _serviceProvider.GetRequiredService<IArtikelService>();
            var eigeneDaten = _serviceProvider.GetRequiredService<EigeneDatenStorageService>();
            CurrentView = new PersonalRechnung.ViewModels.Editoren.ArtikelEditViewModel(artikelService, eigeneDaten, artikel, (_, _) => CurrentView = Resolve<ArtikelViewModel>());
        }

        /// <summary>
        /// Shows the account list first and then asks it to select and open the account. The
        /// selection is not awaited, so the list is visible while loading runs. If the type is
        /// missing from the factory table, or the factory returns another type, nothing changes.
        /// </summary>
        private void OpenKontoEditorFromRequest(Guid kontoId)
        {
            if (!_viewFactory.TryGetValue(typeof(KontenViewModel), out var factory))
            {
                return;
            }

            if (factory() is not KontenViewModel kontenVm)
            {
                return;
            }

            CurrentView = kontenVm;
            kontenVm.SelectAndOpenKontoAsync(kontoId).FireAndForget("OpenKontoEditorFromRequest");
        }

        /// <summary>
        /// Order matters here. The theme is applied before any view exists. _features must be set
        /// before LoadMenuItems reads the edition. The factory table and the request delegates must
        /// exist before selecting the first item, because that selection already navigates through
        /// _viewFactory.
        /// </summary>
        public MainViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _kontoService = _serviceProvider.GetRequiredService<IKontoService>();
            _featureGate = _serviceProvider.GetRequiredService<IFeatureGate>();
            // Theme-Einstellungen vor dem Menüaufbau anwenden, damit die erste
            // gezeigte View schon das gespeicherte Theme nutzt.
            _themeSettingsService = _serviceProvider.GetService<ThemeSettingsService>() ?? new ThemeSettingsService();
            // Load reads the stored theme settings, and the static Apply activates them.
            ThemeSettingsService.Apply(_themeSettingsService.Load());
            // Without a registered feature-state service, a local instance built with null
            // arguments supplies edition and module visibility.
            _features = _serviceProvider.GetService<IAppFeatureStateService>() ?? new AppFeatureStateService(null, null);
            // From here on, any edition or module change rebuilds the menu through
            // OnFeatureStateChanged.
            _features.Changed += OnFeatureStateChanged;
            _letzteEdition = _features.Edition;
            _appUpdateService = _serviceProvider.GetService<IAppUpdateService>();
            // Each entry resolves a new instance on every call. The invoice editor is the
            // exception: it is built by RechnungEditor(null), so it gets the callback that returns
            // to an invoice list.
            _viewFactory = new()
            {
                [typeof(DashboardViewModel)] = () => Resolve<DashboardViewModel>(),
                [typeof(CustomersViewModel)] = () => Resolve<CustomersViewModel>(),
                [typeof(ProductsViewModel)] = () => Resolve<ProductsViewModel>(),
                [typeof(ArtikelViewModel)] = () => Resolve<ArtikelViewModel>(),
                [typeof(RechnungenViewModel)] = () => Resolve<RechnungenViewModel>(),
                [typeof(InvoiceDisplayViewModel)] = () => Resolve<InvoiceDisplayViewModel>(),
                [typeof(RechnungCreateViewModel)] = () => RechnungEditor(null),
                [typeof(PaymentCaptureViewModel)] = () => Resolve<PaymentCaptureViewModel>(),
                [typeof(PaymentViewModel)] = () => Resolve<PaymentViewModel>(),
                [typeof(KontenViewModel)] = () => Resolve<KontenViewModel>(),
                [typeof(RechnungenEntwurfViewModel)] = () => Resolve<RechnungenEntwurfViewModel>(),
                [typeof(RechnungenOffenViewModel)] = () => Resolve<RechnungenOffenViewModel>(),
                [typeof(RechnungenUeberfaelligViewModel)] = () => Resolve<RechnungenUeberfaelligViewModel>(),
                [typeof(RechnungenBezahltViewModel)] = () => Resolve<RechnungenBezahltViewModel>(),
                [typeof(ReportsViewModel)] = () => Resolve<ReportsViewModel>(),
                [typeof(MahnwesenViewModel)] = () => Resolve<MahnwesenViewModel>(),
                [typeof(MahnlaufDiagnoseViewModel)] = () => Resolve<MahnlaufDiagnoseViewModel>(),
                [typeof(EigeneDatenViewModel)] = () => Resolve<EigeneDatenViewModel>(),
                [typeof(AboutViewModel)] = () => Resolve<AboutViewModel>(),
                [typeof(DevViewModel)] = () => Resolve<DevViewModel>(),
                [typeof(SettingsViewModel)] = () => Resolve<SettingsViewModel>(),
            };

            // Also reads IsUpdateAvailable and UpdateButtonText, which still hold their initial
            // values here, so the update entry starts hidden.
            LoadMenuItems();

            // Overwrites any handlers set by an earlier instance.
            ShowInvoiceDisplayRequest = OpenInvoiceDisplay;
            ShowPaymentCaptureRequest = OpenPaymentCapture;
            ShowPaymentAssignmentRequest = OpenPaymentAssignment;
            ShowRechnungCreateRequest = OpenRechnungCreate;
            ShowKundeEditorRequest = OpenKundeEditorAsync;
            ShowArtikelEditorRequest = OpenArtikelEditor;
            ShowKontoEditorRequest = OpenKontoEditorFromRequest;

            // Selecting the first item triggers navigation to it. Outside Frei that is the
            // dashboard. In Frei it is Reports or Dunning if visible, otherwise "create invoice".
            if (MenuItems.Count > 0)
            {
                SelectedItem = MenuItems[0];
            }
        }

        /// <summary>
        /// Queries the update service and copies its status into the bindable properties. A
        /// non-blank version is formatted into the button text; otherwise the generic text is
        /// restored. Any exception, cancellation included, only sets IsUpdateAvailable to false and
        /// leaves the message and text as they were.
        /// </summary>
        public async Task CheckForUpdatesInBackgroundAsync(CancellationToken ct = default)
        {
            if (_appUpdateService == null)
            {
                return;
            }

            try
            {
                var status = await _appUpdateService.CheckForUpdatesAsync(ct);
                IsUpdateAvailable = status.IsUpdateAvailable;
                UpdateStatusMessage = status.Message;
                if (status.IsUpdateAvailable && !string.IsNullOrWhiteSpace(status.Version))
                {
                    UpdateButtonText = AppText.Format("Update_Button_AvailableWithVersion", status.Version!);
                }
                else
                {
                    UpdateButtonText = AppText.Get("Update_Button_Available");
                }
            }
            catch
            {
                IsUpdateAvailable = false;
            }
        }

        /// <summary>
        /// Disabled when no update is known or an install is running. Both properties notify the
        /// command on change.
        /// </summary>
        private bool CanInstallUpdate() => IsUpdateAvailable && !IsUpdating;

        /// <summary>
        /// The generated async command passes its cancellation token into the download. The finally
        /// block resets IsUpdating whatever the outcome, so the command becomes usable again after
        /// failure or cancellation.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanInstallUpdate))]
        private async Task InstallUpdateAsync(CancellationToken ct = default)
        {
            if (_appUpdateService == null)
            {
                return;
            }

            try
            {
                IsUpdating = true;
                UpdateStatusMessage = AppText.Get("Update_Status_Downloading");
                var status = await _appUpdateService.DownloadAndApplyAsync(ct);
                UpdateStatusMessage = status.Message;
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler so that a cancellation shows its own localized
                // message instead of the exception text.
                UpdateStatusMessage = AppText.Get("Update_Status_Cancelled");
            }
            catch (Exception ex)
            {
                UpdateStatusMessage = ex.Message;
            }
            finally
            {
                IsUpdating = false;
            }
        }

        /// <summary>
        /// Used only by the parameterless constructor. It registers just view models, as
        /// transients, so every Resolve through it creates a new instance.
        /// </summary>
        private static IServiceProvider CreateFallbackServiceProvider()
        {
            var services = new ServiceCollection();
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<CustomersViewModel>();
            services.AddTransient<ProductsViewModel>();
            services.AddTransient<ArtikelViewModel>();
            services.AddTransient<RechnungenViewModel>();
            services.AddTransient<InvoiceDisplayViewModel>();
            services.AddTransient<RechnungCreateViewModel>();
            services.AddTransient<PaymentCaptureViewModel>();
            services.AddTransient<PaymentViewModel>();
            services.AddTransient<KontenViewModel>();
            services.AddTransient<RechnungenEntwurfViewModel>();
            services.AddTransient<RechnungenOffenViewModel>();
            services.AddTransient<RechnungenUeberfaelligViewModel>();
            services.AddTransient<RechnungenBezahltViewModel>();
            services.AddTransient<ReportsViewModel>();
            services.AddTransient<MahnwesenViewModel>();
            services.AddTransient<EigeneDatenViewModel>();
            services.AddTransient<AboutViewModel>();
            services.AddTransient<SettingsViewModel>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when T is not registered, so an
        /// unknown view fails loudly instead of showing nothing.
        /// </summary>
        private T Resolve<T>() where T : ViewModelBase
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        /// <summary>
        /// Also uses GetRequiredService, so it throws rather than returning null despite the
        /// nullable return type.
        /// </summary>
        private T? ResolveService<T>() where T : class
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        [RelayCommand]
        public void TogglePosition()
        {
            IsMenuHorizontal = !IsMenuHorizontal;
        }

        // Kompakt/ausgeklappt (nur im vertikalen Modus).
        [ObservableProperty]
        private bool isNavCollapsed;

        /// <summary>
        /// Both flags are false in horizontal mode. In vertical mode exactly one is true, depending
        /// on IsNavCollapsed.
        /// </summary>
        public bool IsNavExpandedView => !IsMenuHorizontal && !IsNavCollapsed;
        public bool IsNavCollapsedView => !IsMenuHorizontal && IsNavCollapsed;

        [RelayCommand]
        private void ToggleNavCollapse()
        {
            IsNavCollapsed = !IsNavCollapsed;
        }

        /// <summary>
        /// The two view flags are computed properties with no backing field, so bindings only
        /// refresh if these hooks raise PropertyChanged.
        /// </summary>
        partial void OnIsMenuHorizontalChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNavExpandedView));
            OnPropertyChanged(nameof(IsNavCollapsedView));
        }

        partial void OnIsNavCollapsedChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNavExpandedView));
            OnPropertyChanged(nameof(IsNavCollapsedView));
        }

        /// <summary>
        /// Ignores null (as set during RebuildMenu) and values that are not menu items.
        /// </summary>
        partial void OnSelectedItemChanged(object? value)
        {
            if (value is NavMenuItem item && !_auswahlWirdZurueckgesetzt)
            {
                _ = ActivateMenuItemAsync(item);
            }
        }

        // Deckt sowohl MenuItems als auch FooterMenuItems ab (gleicher Typ).
        [RelayCommand]
        private void NavigateMenuItem(NavMenuItem? item)
        {
            if (item == null)
            {
                return;
            }

            // Command-Items navigieren nicht über SelectedItem, sondern führen ihr
            // Command direkt aus (über den Dirty-Guard).
            if (item.Command != null)
            {
                _ = AusfuehrenMitGuardAsync(item.Command);
                return;
            }

            // Das bloße Setzen von SelectedItem löst OnSelectedItemChanged nur aus,
            // wenn der Wert sich unterscheidet — ohne diesen Zweig bliebe ein Klick
            // auf den bereits ausgewählten Punkt ohne Wirkung.
            if (SelectedItem == item)
            {
                _ = ActivateMenuItemAsync(item);
                return;
            }

            SelectedItem = item;
        }

        // NavMenuItem.Command hat Vorrang vor ViewModelType und geht immer durch
        // den Dirty-Guard.
        private async Task ActivateMenuItemAsync(NavMenuItem item)
        {
            if (item.Command != null)
            {
                await AusfuehrenMitGuardAsync(item.Command);
                return;
            }

            // Group headers such as master data or invoices have neither a command nor a view
            // type, so activating them does nothing.
            if (item.ViewModelType == null || !_viewFactory.TryGetValue(item.ViewModelType, out var factory))
            {
                return;
            }

            // If the same view type is already shown, nothing reloads and the guard is not asked.
            // An editor opened from a list is a different type, so clicking the list entry from an
            // editor still goes through the guard.
            if (CurrentView?.GetType() == item.ViewModelType)
            {
                return;
            }

            // The dirty guard has refused. The selection jumps back to the last successful item so
            // that the menu matches the view that is still open.
            if (!await VersucheAktuellenEditorZuVerlassenAsync())
            {
                // Menü-Auswahl auf den vorher aktiven Eintrag zurücksetzen.
                _auswahlWirdZurueckgesetzt = true;
                try
                {
                    SelectedItem = _lastNavigationItem;
                }
                finally
                {
                    _auswahlWirdZurueckgesetzt = false;
                }
                return;
            }

            // _lastNavigationItem is updated only after the view has actually changed.
            CurrentView = factory();
            _lastNavigationItem = item;
        }

        // Führt ein Command erst aus, nachdem der aktuelle Editor verlassen werden darf.
        private async Task AusfuehrenMitGuardAsync(ICommand command)
        {
            if (!await VersucheAktuellenEditorZuVerlassenAsync())
            {
                return;
            }

            // A command that cannot run, such as the install command during an update, is skipped
            // silently after the guard has agreed.
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        /// <summary>
        /// Returns true when the current view is not an editor with unsaved changes. Otherwise the
        /// dialog decides: saving returns the save result, so a failed save keeps the editor;
        /// discarding resets the editor and allows leaving; any other answer blocks navigation.
        /// </summary>
        private async Task<bool> VersucheAktuellenEditorZuVerlassenAsync()
        {
            if (CurrentView is not IEditorMitDirtyGuard { IsDirty: true } guard)
            {
                return true;
            }

            var wahl = await DirtyDialog.AskAsync(guard.DirtyEditorTitel);
            switch (wahl)
            {
                case DirtyWahl.Speichern:
                    return await guard.TrySpeichernAsync();
                case DirtyWahl.Verwerfen:
                    guard.Verwerfen();
                    return true;
                default:
                    return false; // DirtyWahl.Abbrechen bzw. Dialog-Abbruch
            }
        }

        /// <summary>
        /// Only appends and never clears, so callers that rebuild must empty both collections
        /// first, as RebuildMenu does. The order of the additions sets which item RebuildMenu and
        /// the constructor select first. In Frei with no modules visible, the main menu is create
        /// invoice, show invoice, and invoices with drafts and all invoices.
        /// </summary>
        private void LoadMenuItems()
        {
            // Dashboard nur außerhalb der Edition Frei.
            if (_features.Edition != AppEdition.Frei)
            {
                MenuItems.Add(new NavMenuItem { Key = "Menu_Dashboard", Title = AppText.Get("Menu_Dashboard"), IconGlyph = "📊", ViewModelType = typeof(DashboardViewModel) });
            }

            // Kundenstamm/Artikelstamm ebenfalls nur außerhalb der Edition Frei.
            if (_features.Edition != AppEdition.Frei)
            {
                var stammdaten = new NavMenuItem
                {
                    Key = "Menu_MasterData",
                    Title = AppText.Get("Menu_MasterData"),
                    IconGlyph = "🗂"
                };
                var customersMenuItem = new NavMenuItem { Key = "Menu_Customers", Title = AppText.Get("Menu_Customers"), IconGlyph = "👥", ViewModelType = typeof(CustomersViewModel) };
                // Command children skip SelectedItem and run through the dirty guard in
                // NavigateMenuItem.
                customersMenuItem.Children.Add(new NavMenuItem { Key = "Menu_NewCustomer", Title = AppText.Get("Menu_New"), Command = OpenKundeNeuCommand });
                stammdaten.Children.Add(customersMenuItem);

                var productsMenuItem = new NavMenuItem { Key = "Menu_Articles", Title = AppText.Get("Menu_Articles"), IconGlyph = "📦", ViewModelType = typeof(ArtikelViewModel) };
                productsMenuItem.Children.Add(new NavMenuItem { Key = "Menu_NewArticle", Title = AppText.Get("Menu_New"), Command = OpenArtikelNeuCommand });
                stammdaten.Children.Add(productsMenuItem);
                MenuItems.Add(stammdaten);
            }

            // Berichte nur bei sichtbarem Modul.
            if (_features.IsModuleVisible(AppModule.Reports))
            {
                MenuItems.Add(new NavMenuItem { Key = "Menu_Reports", Title = AppText.Get("Menu_Reports"), IconGlyph = "📈", ViewModelType = typeof(ReportsViewModel) });
            }

            // Mahnwesen nur bei sichtbarem Modul.
            if (_features.IsModuleVisible(AppModule.Dunning))
            {
                MenuItems.Add(new NavMenuItem { Key = "Menu_Dunning", Title = AppText.Get("Menu_Dunning"), IconGlyph = "📬", ViewModelType = typeof(MahnwesenViewModel) });
                MenuItems.Add(new NavMenuItem { Key = "Menu_DunningDiagnosis", Title = AppText.Get("Menu_DunningDiagnosis"), IconGlyph = "🩺", ViewModelType = typeof(MahnlaufDiagnoseViewModel) });
            }

            MenuItems.Add(new NavMenuItem { Key = "Menu_CreateInvoice", Title = AppText.Get("Menu_CreateInvoice"), IconGlyph = "📝", ViewModelType = typeof(RechnungCreateViewModel) });
            MenuItems.Add(new NavMenuItem { Key = "Menu_ShowInvoice", Title = AppText.Get("Menu_ShowInvoice"), IconGlyph = "📄", ViewModelType = typeof(InvoiceDisplayViewModel) });

            // Zahlungen (erfassen und zuordnen) nur bei sichtbarem Modul.
            if (_features.IsModuleVisible(AppModule.Payments))
            {
                MenuItems.Add(new NavMenuItem { Key = "Menu_CapturePayment", Title = AppText.Get("Menu_CapturePayment"), IconGlyph = "💶", ViewModelType = typeof(PaymentCaptureViewModel) });
                MenuItems.Add(new NavMenuItem { Key = "Menu_AssignPayment", Title = AppText.Get("Menu_AssignPayment"), IconGlyph = "⇄", ViewModelType = typeof(PaymentViewModel) });
            }

            // Konten nur bei sichtbarem Modul.
            if (_features.IsModuleVisible(AppModule.Accounts))
            {
                MenuItems.Add(new NavMenuItem { Key = "Menu_Accounts", Title = AppText.Get("Menu_Accounts"), IconGlyph = "🏦", ViewModelType = typeof(KontenViewModel) });
            }

            var rechnungenMenuItem = new NavMenuItem
            {
                Key = "Menu_Invoices",
                Title = AppText.Get("Menu_Invoices"),
                IconGlyph = "📑"
            };
            // Outside Frei the children end up ordered as drafts, open, overdue, all, paid. In
            // Frei only drafts and all remain.
            rechnungenMenuItem.Children.Add(new NavMenuItem { Key = "Menu_Drafts", Title = AppText.Get("Menu_Drafts"), ViewModelType = typeof(RechnungenEntwurfViewModel) });
            // Offene/überfällige sowie bezahlte Rechnungen nur außerhalb der Edition Frei.
            if (_features.Edition != AppEdition.Frei)
            {
                rechnungenMenuItem.Children.Add(new NavMenuItem { Key = "Menu_OpenInvoices", Title = AppText.Get("Menu_OpenInvoices"), ViewModelType = typeof(RechnungenOffenViewModel) });
                rechnungenMenuItem.Children.Add(new NavMenuItem { Key = "Menu_OverdueInvoices", Title = AppText.Get("Menu_OverdueInvoices"), ViewModelType = typeof(RechnungenUeberfaelligViewModel) });
            }
            // Alle Rechnungen bleibt auch in Frei.
            rechnungenMenuItem.Children.Add(new NavMenuItem { Key = "Menu_AllInvoices", Title = AppText.Get("Menu_AllInvoices"), ViewModelType = typeof(RechnungenViewModel) });
            if (_features.Edition != AppEdition.Frei)
            {
                rechnungenMenuItem.Children.Add(new NavMenuItem { Key = "Menu_PaidInvoices", Title = AppText.Get("Menu_PaidInvoices"), ViewModelType = typeof(RechnungenBezahltViewModel) });
            }
            MenuItems.Add(rechnungenMenuItem);

            // Fußbereich: Einstellungen, Firma, Über, Dev und zuletzt Update.
            FooterMenuItems.Add(new NavMenuItem { Key = "Menu_Settings", Title = AppText.Get("Menu_Settings"), IsSettings = true, FooterIconGlyph = "⚙", ViewModelType = typeof(SettingsViewModel) });
            FooterMenuItems.Add(new NavMenuItem { Key = "Menu_Company", Title = AppText.Get("Menu_Company"), FooterIconGlyph = "🏢", ViewModelType = typeof(EigeneDatenViewModel) });
            FooterMenuItems.Add(new NavMenuItem { Key = "Menu_About", Title = AppText.Get("Menu_About"), FooterIconGlyph = "ⓘ", ViewModelType = typeof(AboutViewModel) });
            // Dev (Entwickler-/Optionenansicht) bleibt auch in Frei im Fuß erreichbar.
            FooterMenuItems.Add(new NavMenuItem { Key = "Menu_Dev", Title = AppText.Get("Menu_Dev"), FooterIconGlyph = "◐", ViewModelType = typeof(DevViewModel) });
            // Takes the current update state at build time. Later changes reach it through the
            // change hooks. Its command runs through the dirty guard like every other command
            // item.
            _updateMenuItem = new NavMenuItem { Key = "Menu_Update", Title = UpdateButtonText, FooterIconGlyph = "🔄", Command = InstallUpdateCommand, IsVisible = IsUpdateAvailable };
            FooterMenuItems.Add(_updateMenuItem);
        }

        // Editionswechsel zur Laufzeit: Menü neu aufbauen und bei einer Hochstufung
        // von Frei auf Basis/Pro den Übernahme-Assistenten starten.
        private void OnFeatureStateChanged(object? sender, EventArgs e)
        {
            // The previous edition is captured before _letzteEdition is overwritten, so the
            // transition test sees the old and the new value.
            var altesModell = _letzteEdition;
            var neuesModell = _features.Edition;
            _letzteEdition = neuesModell;

            // Rebuilt before the assistant starts, so the new edition's menu is already visible
            // when the dialog appears.
            RebuildMenu();

            // The flag stops repeated change events from stacking assistants while a dialog is
            // open.
            if (EditionsUebergang.IstHochstufungFreiZuBasisOderPro(altesModell, neuesModell)
                && !_uebernahmeAssistentLaeuft)
            {
                _uebernahmeAssistentLaeuft = true;
                _ = StarteUebernahmeAssistentenAsync();
            }
        }

        /// <summary>
        /// Services are fetched with GetService, so a missing service skips its step instead of
        /// throwing. Both plans are computed without cancellation. At most one dialog is shown per
        /// run, because the transfer dialog returns early.
        /// </summary>
        private async Task StarteUebernahmeAssistentenAsync()
        {
            try
            {
                // Kurz warten, bevor ein Dialog geöffnet wird.
                await Task.Delay(300);

                // Zuerst die Stammdatenübernahme anbieten; wird sie gezeigt, endet
                // der Assistent danach.
                var uebernahmeService = _serviceProvider.GetService<StammdatenUebernahmeService>();
                if (uebernahmeService != null)
                {
                    var plan = await uebernahmeService.ErstellePlanAsync(CancellationToken.None);
                    if (plan.HatInhalt)
                    {
                        var editionName = AppEditionInfo.DisplayName(_features.Edition);
                        await StammdatenUebernahmeDialog.ShowAsync(uebernahmeService, editionName);
                        return;
                    }
                }

                // Sonst Duplikate in den Stammdaten zusammenführen.
                var stammdublettenService = _serviceProvider.GetService<StammdublettenService>();
                if (stammdublettenService != null)
                {
                    var dublettenPlan = await stammdublettenService.ErstellePlanAsync(CancellationToken.None);
                    if (dublettenPlan.HatInhalt)
                    {
                        await StammdublettenDialog.ShowAsync(stammdublettenService);
                    }
                }
            }
            catch
            {
                // Ein Fehler im Assistenten darf den Wechsel nicht blockieren —
                // die Stammdaten bleiben schlicht unverändert.
            }
            finally
            {
                // Cleared in every case, so a later upgrade can start the assistant again.
                _uebernahmeAssistentLaeuft = false;
            }
        }

        /// <summary>
        /// SelectedItem is cleared first so that removing items does not leave a stale selection.
        /// The null value triggers no navigation. Reselecting the first item afterwards goes
        /// through normal activation and therefore through the dirty guard.
        /// </summary>
        private void RebuildMenu()
        {
            SelectedItem = null;
            MenuItems.Clear();
            FooterMenuItems.Clear();
            _updateMenuItem = null;

            LoadMenuItems();
            // Copies the current update visibility and text onto the new footer entry.
            ApplyUpdateMenuState();

            if (MenuItems.Count > 0)
            {
                SelectedItem = MenuItems[0];
            }
        }

        private void ApplyUpdateMenuState()
        {
            if (_updateMenuItem == null)
            {
                return;
            }

            _updateMenuItem.IsVisible = IsUpdateAvailable;
            _updateMenuItem.Title = UpdateButtonText;
        }

        /// <summary>
        /// The entry is still null while the field initializers run and during a rebuild, so the
        /// hook must check for null.
        /// </summary>
        partial void OnIsUpdateAvailableChanged(bool value)
        {
            if (_updateMenuItem != null)
            {
                _updateMenuItem.IsVisible = value;
            }
        }

        partial void OnUpdateButtonTextChanged(string value)
        {
            if (_updateMenuItem != null)
            {
                _updateMenuItem.Title = value;
            }
        }

        /// <summary>
        /// Returns a fresh payment-assignment view from the provider.
        /// </summary>
        private ViewModelBase CreatePaymentFlowStart()
        {
            return Resolve<PaymentViewModel>();
        }

        /// <summary>
        /// Creates a new display view, loads the invoice into it, and only then shows it, so the
        /// view never appears empty.
        /// </summary>
        private void OpenInvoiceDisplay(Rechnung rechnung)
        {
            if (!_viewFactory.TryGetValue(typeof(InvoiceDisplayViewModel), out var factory))
            {
                return;
            }

            if (factory() is not InvoiceDisplayViewModel invoiceViewModel)
            {
                return;
            }

            invoiceViewModel.SetCurrentRechnung(rechnung);
            CurrentView = invoiceViewModel;
        }

        /// <summary>
        /// If the factory yields another type, the view is built directly with a null third
        /// argument. With an invoice passed in, its number becomes the search text, and the
        /// exact-number flag is set.
        /// </summary>
        private void OpenPaymentCapture(Rechnung rechnung)
        {
            if (!_viewFactory.TryGetValue(typeof(PaymentCaptureViewModel), out var factory))
            {
                return;
            }

            if (factory() is not PaymentCaptureViewModel paymentCaptureViewModel)
            {
                paymentCaptureViewModel = new PaymentCaptureViewModel(
                    _serviceProvider.GetRequiredService<IRechnungService>(),
                    _kontoService,
                    null);
            }

            // Guards against a null invoice even though the delegate type is not nullable. Without
            // one, the view opens with no search.
            if (rechnung != null)
            {
                paymentCaptureViewModel.RechnungsnummerSuchtext = rechnung.Rechnungsnummer;
                paymentCaptureViewModel.NurExakteRechnungsnummer = true;
            }

            CurrentView = paymentCaptureViewModel;
        }

        /// <summary>
        /// Routes by status. Null creates a new invoice in the editor, and a draft opens in the
        /// editor. Any other status, for example a paid invoice, goes to the read-only display.
        /// </summary>
        private void OpenRechnungCreate(Rechnung rechnung)
        {
            // Nur neue Rechnungen und Entwürfe öffnen im Editor; alle übrigen
            // Rechnungen werden in der Anzeige geöffnet.
            if (rechnung != null && rechnung.Status != RechnungsStatus.Entwurf)
            {
                OpenInvoiceDisplay(rechnung);
                return;
            }

            // On close, the editor's callback picks the list by the saved invoice's status, or
            // else by the original's. A cancelled new invoice has no status and goes to all
            // invoices, a draft goes to drafts, and any other status goes to open invoices.
            CurrentView = RechnungEditor(rechnung);
        }

        // Nach Speichern oder Abbrechen zurück zur passenden Rechnungsliste.
        private RechnungCreateViewModel RechnungEditor(Rechnung? rechnung) => new RechnungCreateViewModel(
                _serviceProvider.GetRequiredService<IRechnungService>(),
                _serviceProvider.GetRequiredService<IRechnungValidator>(),
                _serviceProvider.GetRequiredService<IKundenService>(),
                _serviceProvider.GetRequiredService<IArtikelService>(),
                _serviceProvider.GetRequiredService<EigeneDatenStorageService>(),
                rechnung,
                (_, gespeichert) => CurrentView = (gespeichert ?? rechnung)?.Status switch
                {
                    null => Resolve<RechnungenViewModel>(),
                    RechnungsStatus.Entwurf => Resolve<RechnungenEntwurfViewModel>(),
                    _ => Resolve<RechnungenOffenViewModel>()
                },
                _features);

        /// <summary>
        /// Resolves the view directly instead of through the factory table, so it always shows a
        /// new instance.
        /// </summary>
        private void OpenPaymentAssignment()
        {
            CurrentView = Resolve<PaymentViewModel>();
        }
    }
}
