/*
 * Gathers reporting figures for display: the total of open items, the overdue invoices, revenue
 * per month, and incoming payments and balance per active account. LoadAsync runs once from the
 * constructor and again through its command, and it fills the observable collections. The CSV and
 * PDF exports read those collections, so an export reflects the last completed load. The row
 * commands look up the invoice or account again before invoking MainViewModel's static navigation
 * callbacks. Both export commands store the written path in LastExportPath, which controls whether
 * the open-folder command can launch Explorer with that file selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

public partial class ReportsViewModel : ViewModelBase
{
    private readonly IRechnungService _rechnungService;
    private readonly IKontoService _kontoService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    private readonly IPdfReportsRenderService _pdfReportsRenderService;
    private readonly IDokumentArtefaktService _dokumentArtefakte;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? successMessage;

    [ObservableProperty] private Money offenePostenGesamt = new Money(0);
    [ObservableProperty] private ObservableCollection<UeberfaelligeRechnungRow> ueberfaelligeRechnungen = [];
    [ObservableProperty] private ObservableCollection<UmsatzMonatRow> umsatzProMonat = [];
    [ObservableProperty] private ObservableCollection<ZahlungseingangKontoRow> zahlungseingaengeProKonto = [];
    [ObservableProperty] private bool isKleinunternehmerModus;
    private string? _lastExportPath;

    public string? LastExportPath
    {
        get => _lastExportPath;
        private set
        {
            // SetProperty returns true only when the value actually changes, so the open-folder
            // command re-evaluates its CanExecute only on a new path.
            if (SetProperty(ref _lastExportPath, value))
            {
                OpenExportFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// This is a computed property with no generated change notification, so LoadAsync raises
    /// PropertyChanged for it by hand after updating IsKleinunternehmerModus.
    /// </summary>
    public string UmsatzLabel => IsKleinunternehmerModus
        ? AppText.Get("Reports_RevenueLabelPrice")
        : AppText.Get("Reports_RevenueLabelGross");

    /// <summary>
    /// A single-slot gate that keeps loads from overlapping. A load requested while another runs is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    public ReportsViewModel(
        IRechnungService rechnungService,
        IKontoService kontoService,
        EigeneDatenStorageService eigeneDatenStorageService,
        IPdfReportsRenderService pdfReportsRenderService,
        IDokumentArtefaktService dokumentArtefakte)
    {
        _rechnungService = rechnungService;
        _kontoService = kontoService;
        _eigeneDatenStorageService = eigeneDatenStorageService;
        _pdfReportsRenderService = pdfReportsRenderService;
        _dokumentArtefakte = dokumentArtefakte;

        // The task is not awaited, so the constructor returns before any data arrives and the
        // collections start empty.
        LoadAsync().FireAndForget(".ctor");
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        // A zero timeout returns false at once when a load is already running. The early return
        // sits outside the try, so the finally never releases a slot this call did not take.
        if (!await _loadGate.WaitAsync(0, ct)) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
            IsKleinunternehmerModus = eigeneDaten.IstKleinunternehmer;
            OnPropertyChanged(nameof(UmsatzLabel));

            OffenePostenGesamt = await _rechnungService.GetGesamtOffenePostenAsync(ct);

            // Rows are sorted with the most days overdue first. Ties go to the earlier effective
            // due date.
            var overdue = await _rechnungService.GetÜberfälligeRechnungenAsync(ct);
            UeberfaelligeRechnungen = new ObservableCollection<UeberfaelligeRechnungRow>(
                overdue
                    .OrderByDescending(r => r.TageUeberfaellig)
                    .ThenBy(r => r.EffektivesFaelligkeitsdatum)
                    .Select(r => new UeberfaelligeRechnungRow
                    {
                        RechnungId = r.Id,
                        Rechnungsnummer = r.Rechnungsnummer,
                        Kunde = r.Kundenname,
                        Faelligkeit = r.EffektivesFaelligkeitsdatum,
                        TageUeberfaellig = r.TageUeberfaellig,
                        Offen = r.OffenerBetrag
                    }));

            // Umsatz pro Monat
            var alleRechnungen = (await _rechnungService.GetAlleFuerKennzahlenAsync(ct))
                .Where(r => r.Status != RechnungsStatus.Storniert && r.Status != RechnungsStatus.Entwurf)
                .ToList();

            // Invoices are grouped by calendar year and month of their date and summed in integer
            // cents. Net is used in Kleinunternehmer mode, gross otherwise. For example, two
            // invoices in one month with 100.00 and 50.50 give 10000 + 5050 = 15050 cents, shown
            // as 150.50. The mode flag inside the lambda was already set above, before the
            // collection enumerates the query.
            UmsatzProMonat = new ObservableCollection<UmsatzMonatRow>(
                alleRechnungen
                    .GroupBy(r => new { r.Datum.Year, r.Datum.Month })
                    .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                    .Select(g => new UmsatzMonatRow
                    {
                        Jahr = g.Key.Year,
                        Monat = g.Key.Month,
                        Umsatz = new Money(g.Sum(r => (IsKleinunternehmerModus ? r.Netto : r.Brutto).Cents))
                    }));

            // Zahlungseingänge pro Konto
            var konten = await _kontoService.GetAllActiveAsync(ct);
            // Accounts are queried one after another, with one movement fetch per account.
            var kontoRows = new List<ZahlungseingangKontoRow>();

            foreach (var konto in konten)
            {
                var bewegungen = await _kontoService.GetBewegungenAsync(konto.Id, ct);
                // Only positive amounts count as incoming payments, while the balance sums every
                // movement. Movements of +200.00 and −50.00 give 20000 cents incoming and 15000
                // cents balance.
                var summeEingaenge = bewegungen
                    .Where(z => z.Betrag.Cents > 0)
                    .Sum(z => z.Betrag.Cents);
                var kontostand = bewegungen.Sum(z => z.Betrag.Cents);

                kontoRows.Add(new ZahlungseingangKontoRow
                {
                    KontoId = konto.Id,
                    Konto = konto.Bezeichnung,
                    KontoTyp = konto.KontoTyp.ToString(),
                    Zahlungseingaenge = new Money(summeEingaenge),
                    Kontostand = new Money(kontostand)
                });
            }

            // Account rows are ordered by name.
            ZahlungseingaengeProKonto = new ObservableCollection<ZahlungseingangKontoRow>(
                kontoRows.OrderBy(x => x.Konto));
        }
        catch (Exception ex)
        {
            // Any collection assigned before the failure keeps its new content, so the view can
            // show a mix of fresh and older figures beside the message.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Releasing here re-opens the gate even after an exception, so later loads are not
            // blocked.
            _loadGate.Release();
        }
    }

    [RelayCommand]
    private async Task OpenRechnungAsync(UeberfaelligeRechnungRow? row, CancellationToken ct = default)
    {
        if (row is null) return;

        try
        {
            // The invoice is fetched again by ID because the row only holds display values. It may
            // have been removed since the last load.
            var rechnung = await _rechnungService.GetByIdAsync(row.RechnungId, ct);

            if (rechnung is null)
            {
                ErrorMessage = AppText.Format("Zahlung_Error_ZugeordneteRechnungNichtGefunden", row.Rechnungsnummer);
                return;
            }

            // Nothing happens when no handler is attached to the static callback.
            MainViewModel.ShowInvoiceDisplayRequest?.Invoke(rechnung);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task OpenKontoAsync(ZahlungseingangKontoRow? row, CancellationToken ct = default)
    {
        if (row is null) return;

        try
        {
            var konto = await _kontoService.GetByIdAsync(row.KontoId, ct);

            if (konto is null)
            {
                ErrorMessage = AppText.Format("Konto_Error_NotFoundMitName", row.Konto);
                return;
            }

            // Only the ID is passed, and the editor is expected to load the account itself.
            MainViewModel.ShowKontoEditorRequest?.Invoke(konto.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportCsvAsync(CancellationToken ct = default)
    {
        try
        {
            ErrorMessage = null;
            SuccessMessage = null;

            // The CSV is built from the values currently displayed, without reloading.
            var csv = BuildCsvContent();
            var directory = AppStoragePaths.GetDataFolder();
            // The name is unique per second. A second export within the same second gets the same
            // name, and File.WriteAllTextAsync replaces that file.
            var fileName = CreateExportFileName("csv");
            var fullPath = Path.Combine(directory, fileName);

            // Encoding.UTF8 writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(fullPath, csv, Encoding.UTF8, ct);

            LastExportPath = fullPath;
            SuccessMessage = AppText.Format("Reports_Success_CsvExported", fileName);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync(CancellationToken ct = default)
    {
        try
        {
            ErrorMessage = null;
            SuccessMessage = null;

            // ToList copies each collection, so the renderer works on a snapshot even if a reload
            // replaces the collections during rendering.
            var model = new ReportsPdfRenderModel(
                IsKleinunternehmerModus,
                OffenePostenGesamt.ToDecimal(),
                UeberfaelligeRechnungen.ToList(),
                UmsatzProMonat.ToList(),
                ZahlungseingaengeProKonto.ToList());

            var result = await _pdfReportsRenderService.RenderReportsPdfAsync(model);

            // A result that reports success but carries no bytes is treated as a failure too. The
            // localized fallback text is used when the service gives no message.
            if (!result.Success || result.PdfBytes is null)
            {
                ErrorMessage = result.ErrorMessage ?? AppText.Get("Reports_Error_PdfExportFailed");
                return;
            }

            var bytes = result.PdfBytes;

            // The PDF is stored through the artifact service under the report kind with the fixed
            // document number "Berichte", and the returned path becomes LastExportPath.
            var ablage = await _dokumentArtefakte.AblegenAsync(new DokumentArtefaktAnfrage(
                Typ: DocumentKind.Bericht,
                Belegnummer: "Berichte",
                PdfInhalt: bytes), ct);

            LastExportPath = ablage.PdfPfad;
            SuccessMessage = AppText.Format("Reports_Success_PdfExported", ablage.Artefakt.Dateiname);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenExportFolder))]
    private void OpenExportFolder()
    {
        // The path is checked again because the file may have been deleted after CanExecute was
        // last evaluated.
        if (string.IsNullOrWhiteSpace(LastExportPath) || !File.Exists(LastExportPath))
        {
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{LastExportPath}\"",
            UseShellExecute = true
        };

        System.Diagnostics.Process.Start(psi);
    }

    private bool CanOpenExportFolder()
    {
        // This is evaluated only when the command is notified, so a file deleted later can still
        // leave the command enabled until the next path change.
        return !string.IsNullOrWhiteSpace(LastExportPath) && File.Exists(LastExportPath);
    }

    private string BuildCsvContent()
    {
        var sb = new StringBuilder();
        // Fields are separated by semicolons, and the sections are separated by blank lines.
        sb.AppendLine(AppText.Get("Reports_Csv_Header_SectionFieldValue"));
        sb.AppendLine(AppText.Format("Reports_Csv_OpenItems_Total", OffenePostenGesamt.ToDecimal()));
        sb.AppendLine();

        sb.AppendLine(AppText.Get("Reports_Csv_OverdueInvoices_Title"));
        sb.AppendLine(AppText.Get("Reports_Csv_OverdueInvoices_Header"));
        foreach (var row in UeberfaelligeRechnungen)
        {
            // The date is written in ISO form. The amount uses two decimals in the current
            // culture, so a German culture writes a comma, which does not clash with the semicolon
            // separator.
            sb.AppendLine($"{Escape(row.Rechnungsnummer)};{Escape(row.Kunde)};{row.Faelligkeit:yyyy-MM-dd};{row.TageUeberfaellig};{row.Offen.ToDecimal():0.00}");
        }

        sb.AppendLine();
        // The section title includes UmsatzLabel, so the file states whether the monthly figures
        // are net or gross.
        sb.AppendLine(AppText.Format("Reports_Csv_RevenuePerMonth_Title", UmsatzLabel));
        sb.AppendLine(AppText.Get("Reports_Csv_RevenuePerMonth_Header"));
        foreach (var row in UmsatzProMonat)
        {
            sb.AppendLine($"{row.Jahr};{row.Monat};{row.Umsatz.ToDecimal():0.00}");
        }

        sb.AppendLine();
        sb.AppendLine(AppText.Get("Reports_Csv_PaymentsPerAccount_Title"));
        sb.AppendLine(AppText.Get("Reports_Csv_PaymentsPerAccount_Header"));
        foreach (var row in ZahlungseingaengeProKonto)
        {
            sb.AppendLine($"{Escape(row.Konto)};{Escape(row.KontoTyp)};{row.Zahlungseingaenge.ToDecimal():0.00};{row.Kontostand.ToDecimal():0.00}");
        }

        return sb.ToString();
    }

    private static string CreateExportFileName(string extension)
    {
        // Local time is used, so the timestamp in the name matches the user's clock.
        var nowLocal = DateTime.Now;
        return $"Berichte_{nowLocal:yyyyMMdd_HHmmss}.{extension}";
    }

    private static string Escape(string? value)
    {
        // Null and whitespace-only values both become an empty field.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Embedded quotes are doubled, and the field is wrapped in quotes when it contains a
        // semicolon, a line break or a quote. For example, A;B becomes "A;B", and Say "hi" becomes
        // "Say ""hi""".
        var escaped = value.Replace("\"", "\"\"");
        if (escaped.Contains(';') || escaped.Contains('\n') || escaped.Contains('\r') || value.Contains('"'))
        {
            return $"\"{escaped}\"";
        }

        return escaped;
    }
}
