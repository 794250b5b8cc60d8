namespace PersonalRechnung.Services;

/// <summary>
/// Ein Eintrag des simulierten Update-Kanals: beschreibt eine
/// Programmversion mit Versionsnummer, Änderungshinweisen und Download-Adresse.
/// </summary>
public sealed record SimulatedFeedEntry(
    string Version,
    string Notes,
    string DownloadUrl,
    string ErstelltAm);
