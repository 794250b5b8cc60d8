/*
 * Maps editions to fixed product names and one-line descriptions. An enum value outside the three
 * known ones shows its ToString text as its name and gets an empty description.
 */
namespace PersonalRechnung.Services.Features;

public static class AppEditionInfo
{
    /// <summary>Produktnamen — bewusst nicht lokalisiert.</summary>
    public static string DisplayName(AppEdition edition) => edition switch
    {
        AppEdition.Frei => "Frei",
        AppEdition.Basis => "Basis",
        AppEdition.Pro => "Pro",
        _ => edition.ToString(),
    };

    /// <summary>
    /// The descriptions are plain literals and are not looked up through AppText.
    /// </summary>
    public static string Description(AppEdition edition) => edition switch
    {
        AppEdition.Frei => "Schnell-Rechnung: Kunde und Leistungen direkt eintippen (ohne Stammdaten). Die schnelle Frei-Erfassung folgt im Frei-Modus-WP.",
        AppEdition.Basis => "Kern mit Stammdaten (Rechnungen, Kunden, Artikel, Eigene Daten)",
        AppEdition.Pro => "Alle Funktionen (Mahnwesen, Zahlungen, Konten, Reports, …)",
        _ => string.Empty,
    };
}
