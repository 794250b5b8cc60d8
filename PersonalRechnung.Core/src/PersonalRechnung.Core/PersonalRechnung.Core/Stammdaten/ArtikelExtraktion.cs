using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Extrahiert aus Rechnungspositionen die für die Artikel-Übernahme/Dublettenprüfung relevanten
/// Kandidaten und bildet Zusammenführungsvorschläge (PRD 5.1.2.3).
/// </summary>
public static class ArtikelExtraktion
{
    /// <summary>
    /// Liefert <c>true</c> genau dann, wenn die Position als Artikel-Kandidat infrage kommt, d.h. noch keinem
    /// Artikel zugeordnet ist und eine Bezeichnung besitzt.
    /// </summary>
    public static bool IstUebernahmeRelevant(Position? p)
    {
        if (p is null)
        {
            return false;
        }
        // A position already linked to an article is skipped, so only unassigned positions reach
        // duplicate grouping; whitespace-only names are rejected as well.
        return !p.ArtikelId.HasValue && !string.IsNullOrWhiteSpace(p.Bezeichnung);
    }

    /// <summary>
    /// Sammelt alle relevanten Positionen als prüfungsfähige Elemente (Name = Bezeichnung, Ort = Einheit).
    /// </summary>
    public static IReadOnlyList<ZuPruefendesElement<Position>> SammleKandidaten(
        IEnumerable<Position> positionen)
    {
        // Only the sequence itself must be non-null; null entries are dropped by
        // IstUebernahmeRelevant.
        ArgumentNullException.ThrowIfNull(positionen);

        List<ZuPruefendesElement<Position>> kandidaten = new();

        foreach (Position p in positionen)
        {
            if (!IstUebernahmeRelevant(p))
            {
                continue;
            }

            // A blank unit becomes null, so empty and whitespace units count as the same missing
            // Ort rather than as two distinct places.
            kandidaten.Add(new ZuPruefendesElement<Position>(
                Quelle: p,
                Name: p.Bezeichnung,
                Ort: string.IsNullOrWhiteSpace(p.Einheit) ? null : p.Einheit));
        }

        // Keeps input order; empty when no position qualifies.
        return kandidaten;
    }

    /// <summary>
    /// Erstellt Zusammenführungsvorschläge aus allen Positionen (namensgleich bei gleichem Ort sowie
    /// namensähnlich/Tippfehler in der Schreibweise bei gleichem, gesetztem Ort - PRD 5.1.2.2).
    /// </summary>
    public static IReadOnlyList<ZusammenfuehrVorschlag<Position>> ErstelleVorschlaege(
        IEnumerable<Position> positionen,
        int maxTippfehlerDistanz = DuplikatErkennung.MaxTippfehlerDistanz)
        => DuplikatErkennung.Gruppiere(SammleKandidaten(positionen), maxTippfehlerDistanz);
}
