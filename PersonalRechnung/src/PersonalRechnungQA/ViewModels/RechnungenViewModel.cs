/*
 * Backs the invoice list: it loads invoices into a pager page by page, sorts them on the server by
 * a fixed set of columns, and hands create, edit, display and payment requests to MainViewModel's
 * static request callbacks. Sorting, pager changes, deletion and a saved payment all refresh the
 * list through LoadAsync. PDF printing and e-invoice export share the IsGeneratingPdf flag, which
 * disables both commands while either runs. Both store the produced file in LastGeneratedPdfPath
 * for the open-file and open-folder commands, and failures surface through ErrorMessage rather
 * than escaping.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels.Controls;

namespace PersonalRechnung.ViewModels
{
    /// <summary>
    /// ViewModel für die Übersicht und Verwaltung der Rechnungen.
    /// </summary>
    public partial class RechnungenViewModel : ViewModelBase
    {
        /// <summary>
        /// Serves paged and full loads and deletion, and is also passed to the payment capture
        /// editor.
        /// </summary>
        private readonly IRechnungService _RechnungService;
        private readonly IRechnungValidator _rechnungValidator;
        private readonly IKundenService _kundenService;
        private readonly IArtikelService _artikelService;
        private readonly IKontoService _kontoService;
        /// <summary>
        /// Only RechnungPagerState is read from it, to restore page number and size in the
        /// constructor.
        /// </summary>
        private readonly SettingsViewModel _settings;
        /// <summary>
        /// Supplies the user's own company data, read for the small-business flag and passed to PDF
        /// rendering, saving and e-invoice export.
        /// </summary>
        private readonly EigeneDatenStorageService _eigeneDatenStorageService;
        private readonly IPdfInvoiceRenderService _pdfInvoiceRenderService;
        private readonly IEInvoiceExportService _eInvoiceExportService;
        private readonly IPdfInvoiceSaveService _pdfInvoiceSaveService;
        /// <summary>
        /// Null when AppFeatureStateService.Current is null; UpdateFeatureVisibility then keeps
        /// payments visible.
        /// </summary>
        private AppFeatureStateService? _featureState;

        /// <summary>
        /// Filled asynchronously from the stored own data; it stays false until loading finishes or
        /// if loading throws.
        /// </summary>
        private bool _isKleinunternehmerModus;

        public string HeaderTitle => AppText.Get("Invoices_Header_All");

        [ObservableProperty]
        private Pager<Rechnung> rechnungPager;

        [ObservableProperty]
        private PagerViewModel rechnungPagerViewModel;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteRechnungCommand), nameof(EditRechnungCommand))]
        private Rechnung? selectedRechnung;

        private Editoren.PaymentCaptureViewModel? _paymentCaptureVm;
        /// <summary>
        /// Non-null only while the inline payment editor is open: ZahlungErfassen creates it and
        /// the editor's completion callback sets it back to null.
        /// </summary>
        public Editoren.PaymentCaptureViewModel? PaymentCaptureVm
        {
            get => _paymentCaptureVm;
            set => SetProperty(ref _paymentCaptureVm, value);
        }

        /// <summary>
        /// Maps grid column names to the sort keys sent to the service, e.g. "Datum" becomes
        /// "datum". Lookups are ordinal, so column names must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, string> Sortierfelder = new(StringComparer.Ordinal)
        {
            ["Rechnungsnummer"] = "rechnungsnummer",
            ["Datum"] = "datum",
            ["Kundenname"] = "kundenname",
            ["Status"] = "status"
        };

        /// <summary>
        /// Null, blank or unmapped column names are not sortable.
        /// </summary>
        public bool IstSortierbar(string spalte) => !string.IsNullOrWhiteSpace(spalte) && Sortierfelder.ContainsKey(spalte);

        /// <summary>
        /// Datengitter-Header klickbar, wenn für die Spalte ein serverseitiges Sortierfeld hinterlegt ist.
        /// Server ist die Autorität (PAGE-06): der Klick ändert SortBy/SortDesc und löst
        /// GetPagedAsync aus – sortiert wird hier NIE lokal.
        /// </summary>
        public bool? SortiereNach(string spalte)
        {
            // Returns null for columns that cannot be sorted; otherwise it returns the new
            // direction, true meaning descending.
            if (!IstSortierbar(spalte))
            {
                return null;
            }

            // Clicking the current column again flips the direction, and a different column starts
            // ascending. Clicking Datum, Datum, then Status yields false, true, then false.
            if (string.Equals(_sortSpalte, spalte, StringComparison.Ordinal))
            {
                _sortAbsteigend = !_sortAbsteigend;
            }
            else
            {
                _sortSpalte = spalte;
                _sortAbsteigend = false;
            }

            RechnungPager.SortBy = Sortierfelder[_sortSpalte];
            RechnungPager.SortDesc = _sortAbsteigend;
            // Sortier-/Seitenzustand kennt nur der Server → neu laden.
            RechnungPager.PageNumber = 1;
            // The reload is not awaited, so the returned direction is available before the new
            // page arrives.
            LoadAsync().FireAndForget(nameof(SortiereNach));
            return _sortAbsteigend;
        }

        public bool IsKleinunternehmerModus
        {
            get => _isKleinunternehmerModus;
            private set => SetProperty(ref _isKleinunternehmerModus, value);
        }

        // ── H-F02: Feature-Flag-Zustand für Tab-/Aktionsgating ──────────────

        // Audit Rechnungen/Zahlungen PAGE-08/09/10: Aktions-Gating.
        public bool IsPaymentsVisible { get; private set; }

        /// <summary>
        /// Subscribes first so later feature changes recompute visibility, then computes it once
        /// for the current state.
        /// </summary>
        private void InitFeatureVisibility()
        {
            _featureState = AppFeatureStateService.Current;
            if (_featureState != null)
            {
                _featureState.Changed += (_, _) => UpdateFeatureVisibility();
            }
            UpdateFeatureVisibility();
        }

        private void UpdateFeatureVisibility()
        {
            // IsPaymentsVisible is a plain auto-property, so the change notification has to be
            // raised by hand.
            IsPaymentsVisible = _featureState?.IsModuleVisible(AppModule.Payments) ?? true;
            OnPropertyChanged(nameof(IsPaymentsVisible));
        }

        /// <summary>
        /// Null until the first sort, so the first click on any sortable column sorts ascending.
        /// </summary>
        private string? _sortSpalte;
        private bool _sortAbsteigend;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string? errorMessage;

        [ObservableProperty]
        private string? successMessage;

        /// <summary>
        /// Shared by printing and e-invoice export; each change re-evaluates both commands so
        /// neither can start while one runs.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RechnungDruckenCommand), nameof(ERechnungExportierenCommand))]
        private bool isGeneratingPdf;

        [ObservableProperty]
        private string? pdfStatusMessage;

        /// <summary>
        /// Each change re-evaluates the open-file and open-folder commands, whose CanExecute also
        /// checks that the file exists.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(OpenLastPdfCommand), nameof(OpenLastPdfFolderCommand))]
        private string? lastGeneratedPdfPath;

        public RechnungenViewModel(
            IRechnungService RechnungService,
            IRechnungValidator rechnungValidator,
            IKundenService kundenService,
            IArtikelService artikelService,
            IKontoService kontoService,
            SettingsViewModel settings,
            EigeneDatenStorageService eigeneDatenStorageService,
            IPdfInvoiceRenderService pdfInvoiceRenderService,
            IEInvoiceExportService eInvoiceExportService,
            IFeatureGate _featureGate,
            IPdfInvoiceSaveService pdfInvoiceSaveService)
        {
            _RechnungService = RechnungService;
            _rechnungValidator = rechnungValidator;
            _kundenService = kundenService;
            _artikelService = artikelService;
            _kontoService = kontoService;
            _settings = settings;
            _eigeneDatenStorageService = eigeneDatenStorageService;
            _pdfInvoiceRenderService = pdfInvoiceRenderService;
            _eInvoiceExportService = eInvoiceExportService;
            _pdfInvoiceSaveService = pdfInvoiceSaveService;
            // Not awaited: IsKleinunternehmerModus reads false until the own data has been loaded.
            this.LoadSteuerModusAsync().FireAndForget(".ctor");
            InitFeatureVisibility();

            // The pager must exist before the pager control is built, because the control copies
            // its number, size and total.
            RechnungPager = new Pager<Rechnung>
            {
                // Rechnungen: serverseitige Paginierung für lange Listen.
                UsePagination = true,
                PageNumber = 1,
                PageSize = 20,
                SearchText = string.Empty,
                SortBy = string.Empty,
                SortDesc = false
            };

            if (_settings.RechnungPagerState is not null)
            {
                // Restores the saved page; non-positive values fall back to the defaults, so a
                // saved PageSize of 0 becomes 20.
                RechnungPager.PageNumber = _settings.RechnungPagerState.PageNumber > 0 ? _settings.RechnungPagerState.PageNumber : 1;
                RechnungPager.PageSize = _settings.RechnungPagerState.PageSize > 0 ? _settings.RechnungPagerState.PageSize : 20;
            }

            RechnungPagerViewModel = new PagerViewModel
            {
                PageNumber = RechnungPager.PageNumber,
                PageSize = RechnungPager.PageSize,
                TotalCount = RechnungPager.TotalCount,
            };
            // Only page number or size changes copy both values into the pager and reload.
            // TotalCount, which LoadAsync writes back, does not trigger a reload here.
            RechnungPagerViewModel.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName is nameof(PagerViewModel.PageNumber) or nameof(PagerViewModel.PageSize))
                {
                    RechnungPager.PageNumber = RechnungPagerViewModel.PageNumber;
                    RechnungPager.PageSize = RechnungPagerViewModel.PageSize;
                    await LoadAsync();
                }
            };

            // Re-evaluates edit and delete availability whenever the selection changes.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SelectedRechnung))
                {
                    EditRechnungCommand.NotifyCanExecuteChanged();
                    DeleteRechnungCommand.NotifyCanExecuteChanged();
                }
            };

            // Initial load, not awaited; any failure is caught inside LoadAsync and shown through
            // ErrorMessage.
            LoadAsync().FireAndForget(".ctor");
        }

        /// <summary>
        /// Any exception, including a failed read of the stored data, is treated as normal
        /// (non-small-business) tax mode.
        /// </summary>
        private async Task LoadSteuerModusAsync()
        {
            try
            {
                var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
                IsKleinunternehmerModus = eigeneDaten.IstKleinunternehmer;
            }
            catch
            {
                IsKleinunternehmerModus = false;
            }
        }

        /// <summary>
        /// Refills the pager with one page from the service, or with every invoice when pagination
        /// is off, then mirrors number, size and total into the pager control. If the service call
        /// throws, the previous items stay in place and ErrorMessage holds the exception text.
        /// </summary>
        [RelayCommand]
        private async Task LoadAsync(CancellationToken ct = default)
        {
            IsBusy = true;
            ErrorMessage = null;
            SuccessMessage = null;
            var ladeUhr = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Normalizes invalid pager state before querying, e.g. page 0 becomes 1 and a size
                // of -5 becomes 20.
                if (RechnungPager.PageNumber <= 0)
                {
                    RechnungPager.PageNumber = 1;
                }

                if (RechnungPager.PageSize <= 0)
                {
                    RechnungPager.PageSize = 20;
                }

                if (RechnungPager.UsePagination)
                {
                    var options = new QueryOptions
                    {
                        PageNumber = RechnungPager.PageNumber,
                        PageSize = RechnungPager.PageSize,
                        SearchText = RechnungPager.SearchText,
                        SortBy = RechnungPager.SortBy,
                        SortDesc = RechnungPager.SortDesc,
                    };

                    var result = await _RechnungService.GetPagedAsync(options, ct);
                    // Items is cleared and refilled in place rather than replaced with a new
                    // collection.
                    RechnungPager.Items.Clear();
                    foreach (var item in result.Items)
                    {
                        RechnungPager.Items.Add(item);
                    }
                    RechnungPager.TotalCount = result.TotalCount;
                }
                else
                {
                    var items = await _RechnungService.GetAllAsync(ct);
                    RechnungPager.Items.Clear();
                    foreach (var item in items)
                    {
                        RechnungPager.Items.Add(item);
                    }
                    // Without pagination the total is simply the number of returned invoices.
                    RechnungPager.TotalCount = items.Count;
                }

                // Writes back the possibly normalized values so the pager control shows what was
                // actually loaded.
                RechnungPagerViewModel.PageNumber = RechnungPager.PageNumber;
                RechnungPagerViewModel.PageSize = RechnungPager.PageSize;
                RechnungPagerViewModel.TotalCount = RechnungPager.TotalCount;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                // Runs on failure too, reporting elapsed milliseconds and shown versus total, e.g.
                // "20 von 137".
                LadezeitProtokoll.Melde(
                    nameof(RechnungenViewModel),
                    "Laden",
                    ladeUhr.ElapsedMilliseconds,
                    $"{RechnungPager.Items.Count} von {RechnungPager.TotalCount}");
            }
        }

        [RelayCommand(CanExecute = nameof(CanDeleteRechnung))]
        private async Task DeleteRechnungAsync()
        {
            await DeleteAsync();
        }

        /// <summary>
        /// Does nothing without a selection; otherwise it deletes by Id and reloads the current
        /// page, and a failure in either step sets ErrorMessage.
        /// </summary>
        private async Task DeleteAsync()
        {
            if (SelectedRechnung is null)
            {
                return;
            }

            try
            {
                ErrorMessage = null;
                await _RechnungService.DeleteAsync(SelectedRechnung.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Only drafts can be deleted; a null selection gives false because null never equals
        /// Entwurf.
        /// </summary>
        public bool CanDeleteRechnung() => SelectedRechnung?.Status == RechnungsStatus.Entwurf;

        [RelayCommand]
        private async Task NeuRechnungAsync()
        {
            ErrorMessage = null;
            // Passing null asks for a new invoice; EditRechnungAsync passes the selected invoice
            // instead.
            MainViewModel.ShowRechnungCreateRequest?.Invoke(null);
            await Task.CompletedTask;
        }

        [RelayCommand]
        private void ZahlungErfassen()
        {
            ErrorMessage = null;
            // The callback receives whether a payment was saved; it closes the editor in every
            // case and reloads the list only after a save.
            PaymentCaptureVm = new PersonalRechnung.ViewModels.Editoren.PaymentCaptureViewModel(
                _RechnungService,
                _kontoService,
                async saved =>
                {
                    PaymentCaptureVm = null;
                    if (saved)
                    {
                        await LoadAsync();
                    }
                });
        }

        [RelayCommand(CanExecute = nameof(CanEditRechnung))]
        private async Task EditRechnungAsync()
        {
            if (SelectedRechnung is null)
            {
                return;
            }

            // Repeats the draft check because this method is also called directly from
            // RechnungBearbeitenKontextAsync.
            if (SelectedRechnung.Status != RechnungsStatus.Entwurf)
            {
                ErrorMessage = AppText.Get("Rechnung_Error_NurEntwurfBearbeiten");
                return;
            }

            MainViewModel.ShowRechnungCreateRequest?.Invoke(SelectedRechnung);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Editing needs a draft with nothing paid; a draft with 500 cents already paid cannot be
        /// edited.
        /// </summary>
        private bool CanEditRechnung() => SelectedRechnung?.Status == RechnungsStatus.Entwurf && SelectedRechnung.BezahlterBetrag.Cents == 0;

        [RelayCommand(CanExecute = nameof(CanRechnungAnzeigen))]
        private async Task RechnungAnzeigenAsync(Rechnung? rechnung)
        {
            if (rechnung is null)
            {
                return;
            }

            MainViewModel.ShowInvoiceDisplayRequest?.Invoke(rechnung);
            await Task.CompletedTask;
        }

        private bool CanRechnungAnzeigen(Rechnung? rechnung) => rechnung is not null;

        [RelayCommand(CanExecute = nameof(CanZahlungZuRechnung))]
        private void ZahlungZuRechnung(Rechnung? rechnung)
        {
            if (rechnung is null)
            {
                return;
            }

            ErrorMessage = null;
            MainViewModel.ShowPaymentCaptureRequest?.Invoke(rechnung);
        }

        /// <summary>
        /// Payment capture is offered only while the open amount is above zero cents, so fully paid
        /// invoices are excluded.
        /// </summary>
        private bool CanZahlungZuRechnung(Rechnung? rechnung) => rechnung is not null && rechnung.OffenerBetrag.Cents > 0;

        [RelayCommand(CanExecute = nameof(CanRechnungDrucken))]
        private async Task RechnungDruckenAsync(Rechnung? rechnung)
        {
            // Set before the try block so the finally always clears the flag and status text, even
            // on the null early return.
            IsGeneratingPdf = true;
            PdfStatusMessage = PersonalRechnung.Localization.AppText.Get("Pdf_Status_WirdErstellt");
            try
            {
                ErrorMessage = null;
                SuccessMessage = null;

                if (rechnung is null)
                {
                    return;
                }

                var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();

                var pdfResult = await _pdfInvoiceRenderService.RenderInvoicePdfAsync(rechnung, eigeneDaten);

                // A failed render or missing bytes shows the service's message, or a generic
                // export error when the service gave none.
                if (!pdfResult.Success || pdfResult.PdfBytes is null)
                {
                    ErrorMessage = pdfResult.ErrorMessage ?? AppText.Get("Pdf_Error_ExportFehlgeschlagen");
                    return;
                }

                var pdfBytes = pdfResult.PdfBytes;

                // Uses the invoice number as the file name, falling back to a local-time timestamp
                // when the number is blank.
                var fileName = string.IsNullOrWhiteSpace(rechnung.Rechnungsnummer)
                    ? $"Rechnung_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                    : $"{rechnung.Rechnungsnummer}.pdf";

                var save = await _pdfInvoiceSaveService.SaveInvoicePdfAsync(
                    rechnung,
                    eigeneDaten,
                    pdfBytes,
                    fileName);

                // A cancelled dialog or an empty output path counts as an aborted save, and no
                // path is recorded.
                if (save.IsCanceled || string.IsNullOrWhiteSpace(save.OutputPath))
                {
                    ErrorMessage = AppText.Get("Rechnung_Status_SpeichernAbgebrochen");
                    return;
                }

                var exportedPdfPath = save.OutputPath;
                // Recorded before opening the file, so the open-last commands work even if opening
                // fails here.
                LastGeneratedPdfPath = exportedPdfPath;

                // A success message is set in both branches; an open failure additionally shows
                // its error text.
                if (PdfOpenService.TryOpenFile(exportedPdfPath, out var openError))
                {
                    SuccessMessage = AppText.Format("Rechnung_Status_PdfErstelltGeoeffnet", fileName);
                }
                else
                {
                    SuccessMessage = AppText.Format("Rechnung_Status_PdfErstellt", fileName);
                    if (!string.IsNullOrWhiteSpace(openError))
                    {
                        ErrorMessage = openError;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsGeneratingPdf = false;
                PdfStatusMessage = null;
            }
        }

        /// <summary>
        /// Blocks a second render while any PDF or export is in progress.
        /// </summary>
        private bool CanRechnungDrucken(Rechnung? rechnung) => rechnung is not null && !IsGeneratingPdf;

        [RelayCommand(CanExecute = nameof(CanERechnungExportieren))]
        private async Task ERechnungExportierenAsync(Rechnung? rechnung)
        {
            // Uses the same busy flag and status field as printing, so the two operations exclude
            // each other.
            IsGeneratingPdf = true;
            PdfStatusMessage = PersonalRechnung.Localization.AppText.Get("Rechnung_Status_ERechnungWirdErstellt");
            try
            {
                ErrorMessage = null;
                SuccessMessage = null;

                if (rechnung is null)
                {
                    return;
                }

                var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
                // The returned path is taken as the exported file; any exception from the export
                // ends up in ErrorMessage.
                var exportedPdfPath = await _eInvoiceExportService.ExportEN16931Async(rechnung, eigeneDaten);
                LastGeneratedPdfPath = exportedPdfPath;

                if (PdfOpenService.TryOpenFile(exportedPdfPath, out var openError))
                {
                    SuccessMessage = AppText.Format("Rechnung_Status_ERechnungErstelltGeoeffnet", Path.GetFileName(exportedPdfPath));
                }
                else
                {
                    SuccessMessage = AppText.Format("Rechnung_Status_ERechnungErstellt", Path.GetFileName(exportedPdfPath));
                    if (!string.IsNullOrWhiteSpace(openError))
                    {
                        ErrorMessage = openError;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsGeneratingPdf = false;
                PdfStatusMessage = null;
            }
        }

        private bool CanERechnungExportieren(Rechnung? rechnung) => rechnung is not null && !IsGeneratingPdf;

        [RelayCommand(CanExecute = nameof(CanOpenLastPdf))]
        private void OpenLastPdf()
        {
            // An open failure with no error text leaves ErrorMessage unchanged.
            if (!PdfOpenService.TryOpenFile(LastGeneratedPdfPath, out var errorMessage))
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    ErrorMessage = errorMessage;
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanOpenLastPdfFolder))]
        private void OpenLastPdfFolder()
        {
            if (!PdfOpenService.TryOpenFolderAndSelectFile(LastGeneratedPdfPath, out var errorMessage))
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    ErrorMessage = errorMessage;
                }
            }
        }

        /// <summary>
        /// File.Exists is checked when CanExecute is evaluated, so a deleted file disables the
        /// command the next time it is re-evaluated.
        /// </summary>
        private bool CanOpenLastPdf() =>
            !string.IsNullOrWhiteSpace(LastGeneratedPdfPath) && File.Exists(LastGeneratedPdfPath);

        private bool CanOpenLastPdfFolder() =>
            !string.IsNullOrWhiteSpace(LastGeneratedPdfPath) && File.Exists(LastGeneratedPdfPath);

        [RelayCommand(CanExecute = nameof(CanRechnungBearbeitenKontext))]
        private async Task RechnungBearbeitenKontextAsync(Rechnung? rechnung)
        {
            if (rechnung is null)
            {
                return;
            }

            // Sets the selection first because EditRechnungAsync works on SelectedRechnung; this
            // also re-evaluates the edit and delete commands.
            SelectedRechnung = rechnung;
            await EditRechnungAsync();
        }

        /// <summary>
        /// Same rule as CanEditRechnung, but applied to the context-menu parameter instead of the
        /// selection.
        /// </summary>
        private bool CanRechnungBearbeitenKontext(Rechnung? rechnung) =>
            rechnung is not null && rechnung.Status == RechnungsStatus.Entwurf && rechnung.BezahlterBetrag.Cents == 0;
    }
}
