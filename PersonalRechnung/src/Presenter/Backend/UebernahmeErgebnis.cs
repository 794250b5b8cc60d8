namespace PersonalRechnung.Services;

/// <summary>
/// Ergebnis der Stammdaten-Übernahme: angelegte Kunden und Artikel sowie
/// verknüpfte Rechnungen und Positionen.
/// </summary>
public sealed record UebernahmeErgebnis(
    int AngelegteKunden,
    int AngelegteArtikel,
    int VerknuepfteRechnungen,
    int VerknuepftePositionen)
{
    /// <summary>
    /// Shared result with all four counts at zero.
    /// </summary>
    public static readonly UebernahmeErgebnis Leer = new(0, 0, 0, 0);
}
