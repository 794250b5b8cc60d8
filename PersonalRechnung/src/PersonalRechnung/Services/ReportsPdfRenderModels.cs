/*
 * Defines the plain report data handed to the PDF renderer and the result it returns.
 */
using System.Collections.Generic;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Services
{
    /// <summary>
    /// Reine Berichtsdaten für den PDF-Export der Berichte.
    /// </summary>
    public sealed record ReportsPdfRenderModel(
        bool IsKleinunternehmerModus,
        decimal OffenePostenGesamt,
        IReadOnlyList<UeberfaelligeRechnungRow> UeberfaelligeRechnungen,
        IReadOnlyList<UmsatzMonatRow> UmsatzProMonat,
        IReadOnlyList<ZahlungseingangKontoRow> ZahlungseingaengeProKonto);

    /// <summary>
    /// Ergebnis des Reports-PDF-Renderers (Bytes + optionale UI-Fehlermeldung).
    /// </summary>
    public sealed record PdfReportsRenderResult(
        bool Success,
        byte[]? PdfBytes,
        string? ErrorMessage)
    {
        /// <summary>
        /// Ok and Fail keep the fields consistent: a success carries bytes and no message, and a
        /// failure carries a message and no bytes.
        /// </summary>
        public static PdfReportsRenderResult Ok(byte[] pdfBytes) =>
            new(true, pdfBytes, null);

        /// <summary>
        /// The message is shown as given, so callers pass an already localized text.
        /// </summary>
        public static PdfReportsRenderResult Fail(string errorMessage) =>
            new(false, null, errorMessage);
    }
}
