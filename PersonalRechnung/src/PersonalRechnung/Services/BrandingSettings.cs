namespace PersonalRechnung.Services;

/// <summary>
/// Markenangaben aus <c>branding.json</c> im Datenordner; leere Werte = Vorgabe aus <see cref="Branding"/>.
/// </summary>
public sealed class BrandingSettings
{
    /// <summary>
    /// Null, empty or whitespace-only means "use the default" in Branding.
    /// </summary>
    public string? BrandName { get; set; }

    public string? FreiVermerkText { get; set; }

    public string? WebsiteUrl { get; set; }
}
