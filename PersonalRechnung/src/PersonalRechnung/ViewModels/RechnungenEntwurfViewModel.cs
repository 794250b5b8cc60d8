/*
 * Shows draft invoices by overriding the loader of RechnungBaseViewModel with a status query for
 * RechnungsStatus.Entwurf, forwarding all dependencies unchanged. Among the shown lists it is the
 * only one that overrides CanCreateNewInvoice to true, and its only column flag override hides the
 * overdue-days column.
 */
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using System.Threading.Tasks;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel für Drafts (Entwürfe).
/// </summary>
public sealed class RechnungenEntwurfViewModel : RechnungBaseViewModel
{
    public RechnungenEntwurfViewModel(
        IRechnungService rechnungService,
        IRechnungValidator rechnungValidator,
        IKundenService kundenService,
        IArtikelService artikelService,
        EigeneDatenStorageService eigeneDatenStorageService,
        IPdfInvoiceRenderService pdfInvoiceRenderService,
        IEInvoiceExportService eInvoiceExportService,
        IFeatureGate featureGate,
        IPdfInvoiceSaveService pdfInvoiceSaveService)
        : base(rechnungService, rechnungValidator, kundenService, artikelService, eigeneDatenStorageService, pdfInvoiceRenderService, eInvoiceExportService, featureGate, pdfInvoiceSaveService)
    {
    }

    public override string HeaderTitle => AppText.Get("Menu_Drafts");
    public override bool CanCreateNewInvoice => true;
    public override bool ShowOverdueDaysColumn => false;

    protected override Task<System.Collections.Generic.IReadOnlyList<Rechnung>> LoadRechnungenAsync()
    {
        // Filters by status value rather than a dedicated service query, so any invoice whose
        // status is Entwurf appears here.
        return _service.GetRechnungenByStatusAsync(RechnungsStatus.Entwurf);
    }
}
