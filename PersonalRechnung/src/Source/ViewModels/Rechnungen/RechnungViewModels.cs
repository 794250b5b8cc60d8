/*
 * Base view model for invoice lists. It loads invoices through the overridable LoadRechnungenAsync
 * and keeps the loaded order in one list and a sorted copy in another. It slices the sorted copy
 * into pages through PagerViewModel and exposes row commands that either raise MainViewModel
 * request delegates or render, save and open PDFs and e-invoices. IsGeneratingPdf is shared by the
 * print and export paths and disables both commands while either runs. The constructor subscribes
 * to the pager before starting the loads, so page changes caused by loading already trigger
 * repaging.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.ViewModels.Controls;
using System.Linq;
using PersonalRechnung.Localization;

namespace PersonalRechnung.ViewModels;

public partial class RechnungBaseViewModel : ViewModelBase
{
    protected readonly IRechnungService _service;
    private readonly IRechnungValidator _rechnungValidator;
    private readonly IKundenService _kundenService;
    private readonly IArtikelService _artikelService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    private readonly IPdfInvoiceRenderService _pdfInvoiceRenderService;
    private readonly IEInvoiceExportService _eInvoiceExportService;
    private readonly IPdfInvoiceSaveService _pdfInvoiceSaveService;
    /// <summary>
    /// Feature state taken from AppFeatureStateService.Current at construction; it stays null when
    /// no instance exists, and the payment module then counts as visible.
    /// </summary>
    private AppFeatureStateService? _featureState;
    private bool _isKleinunternehmerModus;
    /// <summary>
    /// Sort column and direction chosen through SortiereNach; a null column is passed to
    /// RechnungenSortierung.Sortiere unchanged.
    /// </summary>
    private string? _sortSpalte;
    private bool _sortAbsteigend;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Raising this flag makes the toolkit re-query CanExecute of the print and e-invoice export
    /// commands, so both are greyed out while a document is being produced.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RechnungDruckenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ERechnungExportierenCommand))]
    private bool isGeneratingPdf;

    [ObservableProperty]
    private string? pdfStatusMessage;
    
    /// <summary>Titel des Rechnungsbereichs (von abgeleiteten ViewModels überschreibbar)</summary>
    public virtual string HeaderTitle => AppText.Get("Invoices_Header_All");
    /// <summary>Zeigt Offen-Spalte wenn true</summary>
    public virtual bool ShowOffenColumn => true;
    /// <summary>Zeigt Status-Spalte wenn true</summary>
    public virtual bool ShowStatusColumn => true;
    /// <summary>Zeigt Überfällig-Spalte wenn true</summary>
    public virtual bool ShowOverdueDaysColumn => true;
    /// <summary>Kann neue Rechnung erstellen → Buttons/Shortcuts aktiv</summary>
    public virtual bool CanCreateNewInvoice => false;

    /// <summary>
    /// Ist der KU-Modus (§ 19 UStG) der globalen Einstellung aktiv? MwSt und Gesamt sind dann immer „—".
    /// </summary>
    public bool IsKleinunternehmerModus
    {
        get => _isKleinunternehmerModus;
        private set => SetProperty(ref _isKleinunternehmerModus, value);
    }
    
    /// <summary>
    /// Starts as a fresh empty Rechnung rather than null, but ApplyPaging sets it to null once it
    /// is not among the rows of the current page.
    /// </summary>
    [ObservableProperty]
    private Rechnung selectedRechnung = new();

    [ObservableProperty]
    private ObservableCollection<Rechnung> rechnungen = [];

    /// <summary>
    /// Sorted view of all loaded invoices, and the only source ApplyPaging slices pages from.
    /// </summary>
    private List<Rechnung> _alleRechnungen = [];
    /// <summary>
    /// Invoices in load order; every re-sort starts from this list, so a sort is never applied on
    /// top of an earlier one.
    /// </summary>
    private List<Rechnung> _alleRechnungenStandard = [];

    [ObservableProperty]
    private PagerViewModel pagerViewModel = new();

    public RechnungBaseViewModel(IRechnungService service, IRechnungValidator rechnungValidator, IKundenService kundenService, IArtikelService artikelService, EigeneDatenStorageService eigeneDatenStorageService, IPdfInvoiceRenderService pdfInvoiceRenderService, IEInvoiceExportService eInvoiceExportService, IFeatureGate _featureGate, IPdfInvoiceSaveService pdfInvoiceSaveService)
    {
        _service = service;
        _rechnungValidator = rechnungValidator;
        _kundenService = kundenService;
        _artikelService = artikelService;
        _eigeneDatenStorageService = eigeneDatenStorageService;
        _pdfInvoiceRenderService = pdfInvoiceRenderService;
        _eInvoiceExportService = eInvoiceExportService;
        _pdfInvoiceSaveService = pdfInvoiceSaveService;

        // Changing the page number or page size re-slices the current page; sorting and loading
        // rely on this handler when they change PageNumber.
        PagerViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PagerViewModel.PageNumber) || e.PropertyName == nameof(PagerViewModel.PageSize))
            {
                ApplyPaging();
            }
        };

        // Both loads run without awaiting, so the constructor returns before data or tax mode are
        // known; properties update once the tasks finish.
        LoadSteuerModusAsync().FireAndForget();
        LoadAsync().FireAndForget();
        InitFeatureVisibility();
    }

    public bool IsPaymentsVisible { get; private set; }

    private void InitFeatureVisibility()
    {
        _featureState = AppFeatureStateService.Current;
        if (_featureState != null)
        {
            _featureState.Changed += (_, __) => UpdateFeatureVisibility();
        }
        UpdateFeatureVisibility();
    }

    private void UpdateFeatureVisibility()
    {
        // Without a feature state the payments area is shown; the explicit notification is needed
        // because the property has a plain private setter.
        IsPaymentsVisible = _featureState?.IsModuleVisible(AppModule.Payments) ?? true;
        OnPropertyChanged(nameof(IsPaymentsVisible));
    }

    private async Task LoadSteuerModusAsync()
    {
        try
        {
            // Any failure while reading the own company data leaves the tax mode at false instead
            // of surfacing an error.
            IsKleinunternehmerModus = (await _eigeneDatenStorageService.LoadAsync()).IstKleinunternehmer;
        }
        catch
        {
            IsKleinunternehmerModus = false;
        }
    }

    public bool IstSortierbar(string spalte) => RechnungenSortierung.IstSortierbar(spalte);

    /// <summary>
    /// Löst die Kopf-Sortierung aus. Klick auf dieselbe Spalte kehrt die Richtung um
    /// (Standard aufsteigend), Klick auf eine neue Spalte beginnt aufsteigend.
    /// Die Sortierung wirkt DB-weit (vor dem Paging), nicht bloß auf der gezeigten Seite.
    /// Rückgabe: die neue Richtung (true = absteigend) oder null bei nicht sortierbarer Spalte.
    /// </summary>
    public bool? SortiereNach(string spalte)
    {
        if (!RechnungenSortierung.IstSortierbar(spalte)) return null;

        // Ordinal comparison: clicking a column twice gives ascending, then descending, while
        // switching to another column starts again at ascending.
        if (string.Equals(_sortSpalte, spalte, StringComparison.Ordinal))
        {
            _sortAbsteigend = !_sortAbsteigend;
        }
        else
        {
            _sortSpalte = spalte;
            _sortAbsteigend = false;
        }

        _alleRechnungen = RechnungenSortierung.Sortiere(_alleRechnungenStandard, _sortSpalte, _sortAbsteigend);

        // Beim Seitenwechsel läuft ApplyPaging über den PagerViewModel-Handler.
        bool warErsteSeite = PagerViewModel.PageNumber <= 1;
        PagerViewModel.PageNumber = 1;
        if (warErsteSeite)
        {
            ApplyPaging();
        }

        return _sortAbsteigend;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var daten = await LoadRechnungenAsync();

            // A new list is built from the result so later sorting never works on the list
            // returned by the service.
            _alleRechnungenStandard = [.. daten];
            _alleRechnungen = RechnungenSortierung.Sortiere(_alleRechnungenStandard, _sortSpalte, _sortAbsteigend);
            // TotalCount is set before TotalPages is read for the clamp below, so the check sees
            // the new row count.
            PagerViewModel.TotalCount = _alleRechnungen.Count;

            // If the current page is now past the end, jumping to the last page (at least 1) lets
            // the pager handler repage. Otherwise the page is rebuilt directly. Example: page 5
            // with TotalPages now 2 moves to page 2.
            if (PagerViewModel.PageNumber > Math.Max(1, PagerViewModel.TotalPages))
            {
                PagerViewModel.PageNumber = Math.Max(1, PagerViewModel.TotalPages);
            }
            else
            {
                ApplyPaging();
            }
        }
        finally
        {
            IsBusy = false;
            // Runs even when loading throws, reporting elapsed milliseconds and the row count
            // currently held; the exception itself still leaves LoadAsync.
            LadezeitProtokoll.Melde(
                GetType().Name,
                "Laden",
                uhr.ElapsedMilliseconds,
                $"{_alleRechnungen.Count} Zeilen");
        }
    }

    private void ApplyPaging()
    {
        // Non-positive pager values fall back to 20 rows and page 1. Example: page 3 with size 20
        // skips 40 rows and takes up to 20.
        int pageSize = PagerViewModel.PageSize > 0 ? PagerViewModel.PageSize : 20;
        int page = PagerViewModel.PageNumber > 0 ? PagerViewModel.PageNumber : 1;
        var paged = _alleRechnungen
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        // Keeps the selection only if Contains finds it in the new page, so no off-page invoice
        // stays selected.
        if (SelectedRechnung is not null && !paged.Contains(SelectedRechnung))
        {
            SelectedRechnung = null;
        }

        // A new collection is assigned instead of editing the old one, so the view rebinds through
        // the property change.
        Rechnungen = new ObservableCollection<Rechnung>(paged);
    }

    /// <summary>
    /// The base list is empty; derived view models override this to supply their own invoices.
    /// </summary>
    protected virtual Task<IReadOnlyList<Rechnung>> LoadRechnungenAsync()
        => Task.FromResult<IReadOnlyList<Rechnung>>([]);
    
    [RelayCommand(CanExecute = nameof(CanRechnungAnzeigen))]
    private void RechnungAnzeigen(Rechnung? rechnung)
    {
        if (rechnung is null) return;
        OnRechnungAnzeigen(rechnung);
    }
    
    [RelayCommand(CanExecute = nameof(CanZahlungZuRechnung))]
    private void ZahlungZuRechnung(Rechnung? rechnung)
    {
        if (rechnung is null) return;
        OnZahlungZuRechnung(rechnung);
    }
    
    [RelayCommand(CanExecute = nameof(CanRechnungDrucken))]
    private void RechnungDrucken(Rechnung? rechnung)
    {
        if (rechnung is null) return;
        OnRechnungDrucken(rechnung);
    }

    [RelayCommand(CanExecute = nameof(CanERechnungExportieren))]
    private void ERechnungExportieren(Rechnung? rechnung)
    {
        if (rechnung is null) return;
        // The export runs in the background; its name is passed to FireAndForget as a label.
        ERechnungExportierenAsync(rechnung).FireAndForget(nameof(ERechnungExportieren));
    }
    
    [RelayCommand(CanExecute = nameof(CanRechnungBearbeitenKontext))]
    private void RechnungBearbeitenKontext(Rechnung? rechnung)
    {
        if (rechnung is null) return;
        OnRechnungBearbeitenKontext(rechnung);
    }
    
    [RelayCommand]
    private void NeuRechnung()
    {
        ErrorMessage = null;
        MainViewModel.ShowRechnungCreateRequest?.Invoke(null);
    }
    
    private bool CanRechnungAnzeigen(Rechnung? rechnung) => rechnung is not null;
    
    /// <summary>
    /// A payment can only be captured for a non-draft invoice that still has an open amount above 0
    /// cents.
    /// </summary>
    private bool CanZahlungZuRechnung(Rechnung? rechnung) => rechnung is not null &&
                                                              rechnung.OffenerBetrag.Cents > 0 &&
                                                              rechnung.Status != RechnungsStatus.Entwurf;
    
    private bool CanRechnungDrucken(Rechnung? rechnung) => rechnung is not null && !IsGeneratingPdf;

    private bool CanERechnungExportieren(Rechnung? rechnung) => rechnung is not null && !IsGeneratingPdf;

    /// <summary>
    /// Only drafts can be edited from the context menu.
    /// </summary>
    private bool CanRechnungBearbeitenKontext(Rechnung? rechnung) =>
        rechnung is not null && rechnung.Status == RechnungsStatus.Entwurf;
    
    protected virtual void OnRechnungAnzeigen(Rechnung? rechnung)
    {
        // Öffnet den Anzeige-Dialog.
        MainViewModel.ShowInvoiceDisplayRequest?.Invoke(rechnung);
    }
    
    protected virtual void OnZahlungZuRechnung(Rechnung rechnung)
    {
        ErrorMessage = null;
        MainViewModel.ShowPaymentCaptureRequest?.Invoke(rechnung);
    }
    
    protected virtual void OnRechnungDrucken(Rechnung rechnung)
    {
        RechnungDruckenAsync(rechnung).FireAndForget();
    }
    
    protected virtual void OnRechnungBearbeitenKontext(Rechnung rechnung)
    {
        ErrorMessage = null;
        MainViewModel.ShowRechnungCreateRequest?.Invoke(rechnung);
    }

    private async Task RechnungDruckenAsync(Rechnung rechnung)
    {
        byte[]? pdfBytes = null;
        try
        {
            ErrorMessage = null;
            IsGeneratingPdf = true;
            PdfStatusMessage = AppText.Get("Invoices_PdfStatus_Generating");

            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
            var renderResult = await _pdfInvoiceRenderService.RenderInvoicePdfAsync(rechnung, eigeneDaten);
            // A failed render or missing bytes ends the run with the service message or a default
            // text; finally still resets the busy flag.
            if (!renderResult.Success || renderResult.PdfBytes is null)
            {
                ErrorMessage = renderResult.ErrorMessage ?? AppText.Get("Invoices_Error_PdfExportFailed");
                return;
            }

            pdfBytes = renderResult.PdfBytes;
            // Without an invoice number the file name falls back to a prefix plus a local
            // timestamp, so repeated saves get distinct names.
            var proposedFileName = string.IsNullOrWhiteSpace(rechnung.Rechnungsnummer)
                ? $"{AppText.Get("Invoices_FileName_DefaultPrefix")}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                : rechnung.Rechnungsnummer + ".pdf";

            var saveResult = await _pdfInvoiceSaveService.SaveInvoicePdfAsync(rechnung, eigeneDaten, pdfBytes, proposedFileName);
            // A save that returns no path is reported the same way as a user cancel.
            if (saveResult.IsCanceled || string.IsNullOrWhiteSpace(saveResult.OutputPath))
            {
                ErrorMessage = AppText.Get("Invoices_Error_SaveCanceled");
                return;
            }

            // A failed open is only shown when it comes with a message text.
            if (!PdfOpenService.TryOpenFile(saveResult.OutputPath, out var pdfOpenError)
                && !string.IsNullOrWhiteSpace(pdfOpenError))
            {
                ErrorMessage = pdfOpenError;
            }
        }
        catch (Exception ex)
        {
            // Any exception's message is shown to the user; finally then clears the busy flag and
            // status, re-enabling print and export.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsGeneratingPdf = false;
            PdfStatusMessage = null;
        }
    }

    private async Task ERechnungExportierenAsync(Rechnung rechnung)
    {
        try
        {
            ErrorMessage = null;
            IsGeneratingPdf = true;
            PdfStatusMessage = AppText.Get("Invoices_PdfStatus_EInvoiceGenerating");

            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
            // The exported file is opened straight from the path the export service returns,
            // without the save step used for PDFs.
            var outputPath = await _eInvoiceExportService.ExportEN16931Async(rechnung, eigeneDaten);
            if (!PdfOpenService.TryOpenFile(outputPath, out var pdfOpenError)
                && !string.IsNullOrWhiteSpace(pdfOpenError))
            {
                ErrorMessage = pdfOpenError;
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
}
