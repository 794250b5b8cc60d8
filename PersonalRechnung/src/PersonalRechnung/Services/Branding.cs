/*
 * Keeps the loaded branding settings in one static field and gives every reader trimmed values
 * with fallbacks: a blank brand name becomes the data folder name, a blank Frei-Vermerk text
 * becomes the invoice layout's standard text, and a missing website becomes empty.
 */
using PersonalRechnung.Syncfusion.PdfLayout;

namespace PersonalRechnung.Services;

/// <summary>
/// Aktuelle Markenangaben der Anwendung (beim Start aus <see cref="BrandingSettingsService"/> gesetzt).
/// </summary>
public static class Branding
{
    private static BrandingSettings _current = new();

    public static void SetCurrent(BrandingSettings settings)
    {
        // A null argument resets to empty settings, so every property falls back to its default.
        _current = settings ?? new BrandingSettings();
    }

    public static string BrandName
        => string.IsNullOrWhiteSpace(_current.BrandName) ? AppStoragePaths.DataFolderName : _current.BrandName.Trim();

    public static string FreiVermerkText
        => string.IsNullOrWhiteSpace(_current.FreiVermerkText) ? InvoiceLayout.StandardFreiVermerkText : _current.FreiVermerkText.Trim();

    public static string WebsiteUrl
        => _current.WebsiteUrl?.Trim() ?? string.Empty;
}
