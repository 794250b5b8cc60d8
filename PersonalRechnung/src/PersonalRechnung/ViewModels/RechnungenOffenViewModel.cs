/*
 * Lists open invoices by having RechnungBaseViewModel load them through GetOffeneRechnungenAsync,
 * with every dependency forwarded to the base unchanged. It hides the status and overdue-days
 * columns but, unlike the paid list, leaves ShowOffenColumn at the base value, so the open amount
 * column is governed by the base class here.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel für offene Rechnungen.
/// </summary>
public class RechnungenOffenViewModel : RechnungBaseViewModel
{
    public override string HeaderTitle => AppText.Get("Invoices_Header_Open");
    public override bool ShowStatusColumn => false;
    public override bool ShowOverdueDaysColumn => false;

    public RechnungenOffenViewModel(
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
        // Which invoices count as open is decided by the service; this view adds no filtering of
        // its own.
        return _service.GetOffeneRechnungenAsync();
    }
}
