using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Übernahme-Zubringer (ROADMAP 0.9.3): aus den noch nicht verknüpften Rechnungen und Positionen
/// Stammdaten-Gruppen vorsortieren, damit der geführte Pfleger nur die Zuordnung bestätigen muss.
/// Kein UI, nur Models + <see cref="KundenExtraktion"/>/<c>ArtikelExtraktion</c>.
/// </summary>
public static class StammdatenAbleitung
{
    /// <summary>Übernahme-relevante Rechnungen -> Duplikat-Gruppen; erst die Vorschläge, danach übrige Rechnungen als Einzelgruppen.</summary>
    public static IReadOnlyList<IReadOnlyList<Rechnung>> KundenGruppen(
        IEnumerable<Rechnung> rechnungen, int maxTippfehlerDistanz = 1)
    {
        ArgumentNullException.ThrowIfNull(rechnungen);
        // Only unlinked invoices with a name take part. Linked or nameless ones appear in no group
        // at all.
        var relevant = rechnungen.Where(KundenExtraktion.IstUebernahmeRelevant).ToList();
        // If nothing is relevant, the result is empty and no grouping runs.
        if (relevant.Count == 0) return Array.Empty<IReadOnlyList<Rechnung>>();

        var vorschlaege = KundenExtraktion.ErstelleVorschlaege(relevant, maxTippfehlerDistanz);
        // Membership is tracked by Id. A relevant invoice whose Id is already in a suggestion is
        // not appended again as a single group.
        var zusammengefasst = new HashSet<Guid>();
        var gruppen = new List<IReadOnlyList<Rechnung>>();
        foreach (var v in vorschlaege)
        {
            // Quellen is materialised once, so the same members feed both the Id set and the
            // group.
            var mitglieder = v.Quellen.ToList();
            foreach (var q in mitglieder) zusammengefasst.Add(q.Id);
            gruppen.Add(mitglieder);
        }
        // Nicht zusammengefasste Rechnungen werden als Einzelgruppe angehängt.
        foreach (var r in relevant)
            if (!zusammengefasst.Contains(r.Id))
                gruppen.Add(new[] { r });
        // Suggestion groups come first, in the order returned. Single groups follow in input
        // order.
        return gruppen;
    }

    /// <summary>Übernahme-relevante Positionen -> Duplikat-Gruppen; erst die Vorschläge, danach übrige Positionen als Einzelgruppen.</summary>
    public static IReadOnlyList<IReadOnlyList<Position>> ArtikelGruppen(
        IEnumerable<Position> positionen, int maxTippfehlerDistanz = 1)
    {
        ArgumentNullException.ThrowIfNull(positionen);
        // Same flow as KundenGruppen, but relevance is decided by ArtikelExtraktion.
        var relevant = positionen.Where(ArtikelExtraktion.IstUebernahmeRelevant).ToList();
        if (relevant.Count == 0) return Array.Empty<IReadOnlyList<Position>>();

        var vorschlaege = ArtikelExtraktion.ErstelleVorschlaege(relevant, maxTippfehlerDistanz);
        var zusammengefasst = new HashSet<Guid>();
        var gruppen = new List<IReadOnlyList<Position>>();
        foreach (var v in vorschlaege)
        {
            var mitglieder = v.Quellen.ToList();
            foreach (var q in mitglieder) zusammengefasst.Add(q.Id);
            gruppen.Add(mitglieder);
        }
        // Positions whose Id appears in no suggestion each become a group of their own.
        foreach (var p in relevant)
            if (!zusammengefasst.Contains(p.Id))
                gruppen.Add(new[] { p });
        return gruppen;
    }
}
