using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Printing;
using PersonalRechnung.Printing.DocumentFields;
using PersonalRechnung.Services.Features;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services
{
    /// <summary>
    /// Rendert PDF-Daten für Vorschau oder Export.
    /// Die konkrete PDF-Erzeugung bleibt hier bewusst in einer dünnen Service-Schicht,
    /// damit Printing-Jobs und Mail-Jobs denselben Render-Pfad nutzen.
    /// </summary>
    public sealed class PdfInvoiceRenderService : IPdfInvoiceRenderService
    {
        private readonly IFeatureGate? _featureGate;
        private readonly IAppFeatureStateService? _featureState;
        private readonly IWordDokumentRenderService? _wordDokument;

        /// <summary>
        /// All three dependencies are optional. With none given, the Word path is skipped and the
        /// edition stays null, so SollFreiVermerkZeigen returns false and no free-version notice
        /// appears.
        /// </summary>
        public PdfInvoiceRenderService(IFeatureGate? featureGate = null, IAppFeatureStateService? featureState = null,
            IWordDokumentRenderService? wordDokument = null)
        {
            _featureGate = featureGate;
            _featureState = featureState;
            _wordDokument = wordDokument;
        }

        public async Task<PdfInvoiceRenderResult> RenderInvoicePdfAsync(Rechnung rechnung, EigeneDaten eigeneDaten)
        {
            // Der Freiversion-Hinweis wird VOR der PDF-Erzeugung bestimmt.
            var zeigeFreiVermerk = SollFreiVermerkZeigen(
                _featureState?.Edition,
                _featureGate?.IsEnabled(FeatureIds.PdfOhneFreiVermerk) == true);

            // Bearbeitbare Word-Vorlage: rendern und nach PDF wandeln;
            // ohne brauchbares Ergebnis greift der feste Layoutweg.
            if (_wordDokument is not null)
            {
                var steuerregime = eigeneDaten.IstKleinunternehmer
                    ? TaxRegime.Kleinunternehmer
                    : TaxRegime.Regelbesteuerung;
                // The notice is passed as an extra "FreiVermerk" field only when it should appear.
                // Otherwise null goes in as the extra-field argument.
                var felder = RechnungFieldFlattener.Flatten(rechnung, eigeneDaten,
                    zeigeFreiVermerk ? new Dictionary<string, string> { ["FreiVermerk"] = Branding.FreiVermerkText } : null);
                var word = await _wordDokument.RenderAsync(DocumentKind.Rechnung, steuerregime, felder);
                // A failed render or an empty byte array falls through to the fixed layout path,
                // which gets the same notice decision.
                if (word.Success && word.PdfBytes is { Length: > 0 })
                {
                    return PdfInvoiceRenderResult.Ok(word.PdfBytes);
                }
            }

            return await MitLayoutRendernAsync(rechnung, eigeneDaten, zeigeFreiVermerk).ConfigureAwait(true);
        }

        /// <summary>
        /// Rendert die Rechnung über den festen Layoutweg (<c>PdfExportService</c>) und reicht
        /// dabei weiter, ob der Freiversion-Hinweis auf die PDF soll.
        /// </summary>
        private static async Task<PdfInvoiceRenderResult> MitLayoutRendernAsync(
            Rechnung rechnung, EigeneDaten eigeneDaten, bool zeigeFreiVermerk)
        {
#nullable disable
            // Der Export-Dienst wird per Reflexion aus der Html2Pdf-Assembly geladen,
            // damit diese Schicht keinen direkten Verweis auf ihn benötigt.
            var nameDesDienstes = "PersonalRechnung.Html2Pdf.Interfaces";
            var typDesProviders = "PersonalRechnungAvalonia.Models.PdfExportServiceProvider";
            var assembly = Assembly.Load(nameDesDienstes);
            // Looks up the public static "Current" property. A missing type or property gives null
            // here and a localized failure result instead of an exception.
            var provider = assembly.GetType(typDesProviders)?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (provider is null)
            {
                return PdfInvoiceRenderResult.Fail(AppText.Get("Pdf_Error_ExportNichtVerfuegbar"));
            }

            var methode = provider.GetType().GetMethod("GenerateRechnungPdfAsync");
            if (methode is null)
            {
                return PdfInvoiceRenderResult.Fail(AppText.Get("Pdf_Error_ExportmethodeNichtGefunden"));
            }

            // The target method must accept (Rechnung, EigeneDaten, bool) in this order and return
            // Task<byte[]>. Any other return type is reported as "not started".
            if (methode.Invoke(provider, new object[] { rechnung, eigeneDaten, zeigeFreiVermerk }) is not Task<byte[]> aufgabe)
            {
                return PdfInvoiceRenderResult.Fail(AppText.Get("Pdf_Error_ExportNichtGestartet"));
            }

            var bytes = await aufgabe.ConfigureAwait(true);
            return PdfInvoiceRenderResult.Ok(bytes);
#nullable enable
        }

        /// <summary>
        /// Soll der Freiversion-Hinweis auf der PDF erscheinen? Nur in der Freiversion
        /// und nur, solange die Funktion „PDF ohne Vermerk" nicht freigeschaltet ist.
        /// </summary>
        /// <param name="edition">Die laufende Edition (<c>null</c> bis zur Bestimmung).</param>
        /// <param name="featureOhneVermerkAktiv">Ist die Funktion „PDF ohne Vermerk" freigeschaltet?</param>
        public static bool SollFreiVermerkZeigen(AppEdition? edition, bool featureOhneVermerkAktiv)
            => edition == AppEdition.Frei && !featureOhneVermerkAktiv;
    }
}
