using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>
/// Ein zur Übernahme vorgeschlagener Kunde: normalisierte Kennung plus
/// eine beispielhafte Schreibweise; mehrere Schreibweisen → Dublette.
/// </summary>
public sealed record KundenUebernahmeVorschlag(
    string Name,
    string Ort,
    IReadOnlyList<string> Namen,
    bool IstDublette,
    IReadOnlyList<Rechnung> Quellen);

/// <summary>
/// Ein zur Übernahme vorgeschlagener Artikel: normalisierte Kennung plus
/// beispielhafte Bezeichnung; abweichende Schreibweisen → Dublette.
/// </summary>
public sealed record ArtikelUebernahmeVorschlag(
    string Bezeichnung,
    string Einheit,
    IReadOnlyList<string> Bezeichnungen,
    bool IstDublette,
    IReadOnlyList<Position> Quellen);

/// <summary>Ein Abgleichs-Treffer eines bekannten Kunden.</summary>
public sealed record KundenAbgleichsTreffer(
    Guid KundeId,
    string Name,
    string Ort,
    bool IstExakt);

/// <summary>
/// Arbeitsstand des Übernahme-Zweigs: Kunden- und
/// Artikel-Vorschläge aus historischen Rechnungen.
/// </summary>
public sealed record UebernahmePlan(
    IReadOnlyList<KundenUebernahmeVorschlag> Kunden,
    IReadOnlyList<ArtikelUebernahmeVorschlag> Artikel)
{
    /// <summary>False, wenn sowohl Kunden- als auch Artikel-Vorschläge
    /// leer sind.</summary>
    public bool HatInhalt => Kunden.Count > 0 || Artikel.Count > 0;
}
