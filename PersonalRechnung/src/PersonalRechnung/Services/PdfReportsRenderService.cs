/*
 * Builds the reports PDF by reaching into the PersonalRechnung.Html2Pdf.Interfaces assembly purely
 * through reflection, without naming any of its types in code. RenderReportsPdfAsync resolves the
 * provider, payload and row types by full name and takes the provider instance from its static
 * Current property. It then fills a payload and its three typed row arrays from the
 * ReportsPdfRenderModel via Set and CreateRow, invokes GenerateReportsPdfAsync and awaits the PDF
 * bytes. Each lookup that comes back null ends in a localized PdfReportsRenderResult.Fail rather
 * than an exception.
 */
using System.Threading.Tasks;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Services
{
    /// <summary>
    /// Reflection-Brücke zu <c>PersonalRechnungAvalonia.Models.PdfExportServiceProvider</c>
    /// aus der Assembly <c>PersonalRechnung.Html2Pdf.Interfaces</c>.
    /// </summary>
    public sealed class PdfReportsRenderService : IPdfReportsRenderService
    {
        public async Task<PdfReportsRenderResult> RenderReportsPdfAsync(ReportsPdfRenderModel model)
        {
            // Assembly.Load throws if the assembly cannot be found, so that case reaches the
            // caller as an exception rather than as a Fail result like the type checks below.
            var html2PdfInterfaces = System.Reflection.Assembly.Load("PersonalRechnung.Html2Pdf.Interfaces");
            var exportProviderType = html2PdfInterfaces.GetType("PersonalRechnungAvalonia.Models.PdfExportServiceProvider");
            var payloadType = html2PdfInterfaces.GetType("PersonalRechnungAvalonia.Models.BerichtPdfPayload");
            var ueberfaelligRowType = html2PdfInterfaces.GetType("PersonalRechnungAvalonia.Models.BerichtUeberfaelligeRechnungRow");
            var umsatzRowType = html2PdfInterfaces.GetType("PersonalRechnungAvalonia.Models.BerichtUmsatzMonatRow");
            var zeKontoRowType = html2PdfInterfaces.GetType("PersonalRechnungAvalonia.Models.BerichtZahlungseingangKontoRow");
            // GetType returns null for a name the assembly does not contain; any single miss among
            // the five yields the same not-available message.
            if (exportProviderType is null
                || payloadType is null
                || ueberfaelligRowType is null
                || umsatzRowType is null
                || zeKontoRowType is null)
            {
                return PdfReportsRenderResult.Fail(AppText.Get("Pdf_Error_ExportNichtVerfuegbar"));
            }

            // Current is read as a public static property with a null target; if the property is
            // missing or returns null, exportProvider is null and the same error follows.
            var exportProvider = exportProviderType
                .GetProperty("Current", System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Static)
                ?.GetValue(null);
            if (exportProvider is null)
            {
                return PdfReportsRenderResult.Fail(AppText.Get("Pdf_Error_ExportNichtVerfuegbar"));
            }

            // The method is looked up on the runtime type of the instance, which may be a subclass
            // of exportProviderType; GetMethod throws AmbiguousMatchException if the name is
            // overloaded.
            var renderMethod = exportProvider.GetType().GetMethod("GenerateReportsPdfAsync");
            if (renderMethod is null)
            {
                return PdfReportsRenderResult.Fail(AppText.Get("Pdf_Error_ExportmethodeNichtGefunden"));
            }

            // Activator needs a public parameterless constructor on the payload and each row type;
            // CreateInstance never returns null for a class type, which the null-forgiving
            // operator relies on.
            var berichtPayload = System.Activator.CreateInstance(payloadType)!;
            // Set skips property names the payload does not have, so a renamed property there
            // silently leaves its value at the default.
            Set(berichtPayload, "ExportedAt", System.DateTimeOffset.Now);
            Set(berichtPayload, "IsKleinunternehmerModus", model.IsKleinunternehmerModus);
            Set(berichtPayload, "OffenePostenGesamt", model.OffenePostenGesamt);

            // The array is created with the concrete row type, not object, so it can be assigned
            // to the payload's typed array property; an empty list gives a zero-length array.
            var ueberfaellige = System.Array.CreateInstance(ueberfaelligRowType, model.UeberfaelligeRechnungen.Count);
            for (var i = 0; i < model.UeberfaelligeRechnungen.Count; i++)
            {
                // source is declared inside the loop and CreateRow runs the lambda at once, so
                // each row reads its own element.
                var source = model.UeberfaelligeRechnungen[i];
                ueberfaellige.SetValue(
                    CreateRow(
                        ueberfaelligRowType,
                        row =>
                        {
                            Set(row, "Rechnungsnummer", source.Rechnungsnummer);
                            Set(row, "Kunde", source.Kunde);
                            Set(row, "Faelligkeit", source.Faelligkeit);
                            Set(row, "TageUeberfaellig", source.TageUeberfaellig);
                            // SetValue throws an ArgumentException when a value does not fit the
                            // property's type, so each value here must match the type the payload
                            // declares.
                            Set(row, "Offen", source.Offen.ToDecimal());
                        }),
                    i);
            }

            Set(berichtPayload, "UeberfaelligeRechnungen", ueberfaellige);

            var umsatz = System.Array.CreateInstance(umsatzRowType, model.UmsatzProMonat.Count);
            for (var i = 0; i < model.UmsatzProMonat.Count; i++)
            {
                var source = model.UmsatzProMonat[i];
                umsatz.SetValue(
                    CreateRow(
                        umsatzRowType,
                        row =>
                        {
                            Set(row, "Jahr", source.Jahr);
                            Set(row, "Monat", source.Monat);
                            Set(row, "Umsatz", source.Umsatz.ToDecimal());
                        }),
                    i);
            }

            Set(berichtPayload, "UmsatzProMonat", umsatz);

            var zahlungseingaenge = System.Array.CreateInstance(zeKontoRowType, model.ZahlungseingaengeProKonto.Count);
            for (var i = 0; i < model.ZahlungseingaengeProKonto.Count; i++)
            {
                var source = model.ZahlungseingaengeProKonto[i];
                zahlungseingaenge.SetValue(
                    CreateRow(
                        zeKontoRowType,
                        row =>
                        {
                            Set(row, "Konto", source.Konto);
                            Set(row, "KontoTyp", source.KontoTyp);
                            Set(row, "Zahlungseingaenge", source.Zahlungseingaenge.ToDecimal());
                            Set(row, "Kontostand", source.Kontostand.ToDecimal());
                        }),
                    i);
            }

            Set(berichtPayload, "ZahlungseingaengeProKonto", zahlungseingaenge);

            // The payload is passed as the only argument; a synchronous throw inside the method
            // arrives wrapped in TargetInvocationException, and any result that is not a
            // Task<byte[]>, including null, yields the not-started message.
            if (renderMethod.Invoke(exportProvider, [berichtPayload]) is not Task<byte[]> renderTask)
            {
                return PdfReportsRenderResult.Fail(AppText.Get("Pdf_Error_ExportNichtGestartet"));
            }

            // Exceptions from the render task are not caught and reach the caller through this
            // await.
            var bytes = await renderTask;
            return PdfReportsRenderResult.Ok(bytes);
        }

        /// <summary>
        /// Creates a rowType instance through its parameterless constructor and lets the caller
        /// fill it via assign before handing it back as object.
        /// </summary>
        internal static object CreateRow(
            System.Type rowType,
            System.Action<object> assign)
        {
            var row = System.Activator.CreateInstance(rowType)!;
            assign(row);
            return row;
        }

        /// <summary>
        /// Looks up a public instance property on the runtime type; an unknown name is silently
        /// ignored, while a read-only property or a mismatched value type makes SetValue throw.
        /// </summary>
        internal static void Set(object target, string name, object? value) => target.GetType().GetProperty(name)?
            .SetValue(target, value);
    }
}
