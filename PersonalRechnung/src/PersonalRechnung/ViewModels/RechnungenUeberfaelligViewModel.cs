/*
 * Lists overdue invoices by giving RechnungBaseViewModel a loader that calls
 * GetÜberfälligeRechnungenAsync, with all dependencies forwarded unchanged. It hides only the
 * status column and, unlike the paid, open and draft lists, does not turn off
 * ShowOverdueDaysColumn.
 */
using PersonalRechnung.Localization;
using System.Threading.Tasks;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using System.Collections.Generic;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel für überfällige Rechnungen (nach Fälligkeit).
/// </summary>
public class RechnungenUeberfaelligViewModel : RechnungBaseViewModel
{
    public override string HeaderTitle => AppText.Get("Invoices_Header_Overdue");
    public override bool ShowStatusColumn => false;

    public RechnungenUeberfaelligViewModel(
        IRechnungService service,
        IRechnungValidator rechnungValidator,
        IKundenService kundenService,
        IArtikelService artikelService,
        EigeneDatenStorageService eigeneDatenStorageService,
        IPdfInvoiceRenderService pdfInvoiceRenderService,
        IEInvoiceExportService eInvoiceExportService,
        PersonalRechnung.Core.Licensing.IFeatureGate featureGate,
        IPdfInvoiceSaveService pdfInvoiceSaveService)
        : base(service, rechnungValidator, kundenService, artikelService, eigeneDatenStorageService, pdfInvoiceRenderService, eInvoiceExportService, featureGate, pdfInvoiceSaveService)
    {
    }

    protected override Task<IReadOnlyList<Rechnung>> LoadRechnungenAsync()
    {
        // Selection of overdue invoices happens in the service; this view only forwards the result
        // to the base class.
        return _service.GetÜberfälligeRechnungenAsync();
    }
}
