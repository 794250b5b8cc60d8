/*
 * Lists paid invoices by giving RechnungBaseViewModel a loader that asks the service for paid
 * invoices only, while every constructor dependency is passed to the base unchanged. The overrides
 * set a localized header and switch off the open-amount, status and overdue-days column flags.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel für bezahlte Rechnungen.
/// </summary>
public class RechnungenBezahltViewModel : RechnungBaseViewModel
{
    public override string HeaderTitle => AppText.Get("Invoices_Header_Paid");
    public override bool ShowOffenColumn => false;
    public override bool ShowStatusColumn => false;
    public override bool ShowOverdueDaysColumn => false;

    public RechnungenBezahltViewModel(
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

    /// <summary>
    /// Supplies the rows for this list; the query is the only data difference from the other
    /// invoice lists.
    /// </summary>
    protected override Task<IReadOnlyList<Rechnung>> LoadRechnungenAsync()
    {
        return _service.GetBezahltRechnungenAsync();
    }
}
