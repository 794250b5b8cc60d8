namespace PersonalRechnung.Services
{
    /// <summary>
    /// Ergebnis der reinen Render-Schicht. Bewusst kein Avalonia-Typ.
    /// </summary>
    public sealed record PdfInvoiceRenderResult(
        bool Success,
        byte[]? PdfBytes,
        string? ErrorMessage)
    {
        /// <summary>
        /// Success always comes with bytes and no error message.
        /// </summary>
        public static PdfInvoiceRenderResult Ok(byte[] pdfBytes) => new(true, pdfBytes, null);

        /// <summary>
        /// Failure always carries a message and never bytes.
        /// </summary>
        public static PdfInvoiceRenderResult Fail(string errorMessage) => new(false, null, errorMessage);
    }
}
