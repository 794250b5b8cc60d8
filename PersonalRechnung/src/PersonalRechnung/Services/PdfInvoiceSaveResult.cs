namespace PersonalRechnung.Services
{
    /// <summary>
    /// Ergebnis des Speicherns. Bewusst ohne Avalonia-spezifische Details.
    /// </summary>
    public sealed record PdfInvoiceSaveResult(
        bool IsCanceled,
        string? OutputPath)
    {
        /// <summary>
        /// A canceled save never has an output path.
        /// </summary>
        public static PdfInvoiceSaveResult Canceled() => new(true, null);
        /// <summary>
        /// A saved result always carries its path.
        /// </summary>
        public static PdfInvoiceSaveResult Saved(string outputPath) => new(false, outputPath);
    }
}
