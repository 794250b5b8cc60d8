using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using static PersonalRechnung.Core.Stammdaten.TextNormierung;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Algorithmus zur Erkennung von Namens- und Schreibweisen-Dubletten im Rahmen von
/// Zusammenführungsvorschlägen (PRD 5.1.2.2). Ein <see cref="ZuPruefendesElement{T}"/> gilt als Dublette,
/// wenn entweder Name <em>und Ort</em> (nach Normalisierung) übereinstimmen, oder - sofern der Ort
/// gleich und gesetzt ist - die Namensschreibweise sich nur durch wenige Tippfehler unterscheidet.
/// </summary>
public static class DuplikatErkennung
{
    /// <summary>
    /// Standard-Tippfehler-Toleranz (maximale Edit-Distanz) für namensähnliche Dubletten - vgl. PRD 5.1.2.2.
    /// </summary>
    public const int MaxTippfehlerDistanz = 1;

    /// <summary>
    /// Gruppiert Elemente nach Normalisierung zu Zusammenführungsvorschlägen. Namensgleichheit wird
    /// (wie in <see cref="TextNormierung"/> definiert) exakt verglichen; Namensähnlichkeit liegt vor, wenn
    /// die Edit-Distanz zweier verschiedener Namen bei gleichem, gesetztem Ort höchstens
    /// <paramref name="maxTippfehlerDistanz"/> beträgt.
    /// </summary>
    public static IReadOnlyList<ZusammenfuehrVorschlag<T>> Gruppiere<T>(
        IEnumerable<ZuPruefendesElement<T>> elemente,
        int maxTippfehlerDistanz = MaxTippfehlerDistanz)
    {
        // A null sequence throws; an empty sequence yields an empty list.
        ArgumentNullException.ThrowIfNull(elemente);

        // 1. Exakte Dubletten (Name UND Ort identisch, was ein leerer Ort ebenso beinhaltet) -
        //    PRD 5.1.2.2 "Name und Ort identisch".
        // 2. Namensähnliche (Tippfehler) bei gleichem, gesetztem Ort
        Dictionary<(string Name, string Ort), List<ZuPruefendesElement<T>>> exakte = new();

        // First pass: elements whose normalized name and place are the same share one group, in
        // input order.
        foreach (ZuPruefendesElement<T> e in elemente)
        {
            string name = NormName(e.Name);
            string ort = NormName(e.Ort);

            (string Name, string Ort) schluessel = (name, ort);

            if (!exakte.TryGetValue(schluessel, out List<ZuPruefendesElement<T>>? gruppe))
            {
                gruppe = new List<ZuPruefendesElement<T>>();
                exakte[schluessel] = gruppe;
            }

            gruppe.Add(e);
        }

        // Group i later collects only groups after it, so merging follows this enumeration order.
        var gruppenListe = exakte.Select(g => (
            Gruppe: g,
            Name: g.Key.Name,
            Ort: g.Key.Ort
        )).ToList();

        IEqualityComparer<string> ortVergleicher  = StringComparer.Ordinal;

        HashSet<int> verwendet = new();
        List<ZusammenfuehrVorschlag<T>> ergebnis = new();

        for (int i = 0; i < gruppenListe.Count; i++)
        {
            if (verwendet.Contains(i))
            {
                continue;
            }

            List<ZuPruefendesElement<T>> aktuelleElemente = gruppenListe[i].Gruppe.Value;

            // A group with several members becomes an exact proposal on its own. A group that
            // comes later can still be pulled whole into an earlier single element's typo
            // proposal, and is then skipped here.
            if (aktuelleElemente.Count > 1)
            {
                // Mehrere Elemente sind exakt dieselbe Dublette
                ergebnis.Add(ErzeugeVorschlag(aktuelleElemente, istExakt: true));
                verwendet.Add(i);
                continue;
            }

            List<ZuPruefendesElement<T>> sammelliste = new(aktuelleElemente);
            List<int> indizesInVorschlag = new() { i };

            string bezugsName = gruppenListe[i].Name;
            string bezugsOrt  = gruppenListe[i].Ort;

            // Merging is measured against this group's name only and is not transitive. With
            // "meier", "meyer" and "mayer" in the same place, "meier" takes "meyer" (distance 1)
            // but not "mayer" (distance 2), so "mayer" stays alone.
            for (int j = i + 1; j < gruppenListe.Count; j++)
            {
                if (verwendet.Contains(j))
                {
                    continue;
                }

                string kandidaNameZ = gruppenListe[j].Name;
                string kandidaOrtZ  = gruppenListe[j].Ort;

                // Namensähnl. Tippfehler müssen denselben Ort haben
                if (!ortVergleicher.Equals(bezugsOrt, kandidaOrtZ))
                {
                    continue;
                }

                // Both places are equal at this point, so an empty place on one side means both
                // are empty. Such groups only ever form exact proposals.
                if (string.IsNullOrWhiteSpace(bezugsOrt))
                {
                    continue; // ohne Ort keine Tippfehler-Vorschläge
                }

                // Keys differ while places match, so the names differ and the distance is at least
                // 1.
                int distanz = TextNormierung.EditDistanz(bezugsName, kandidaNameZ);

                if (distanz <= maxTippfehlerDistanz)
                {
                    sammelliste.AddRange(gruppenListe[j].Gruppe.Value);
                    indizesInVorschlag.Add(j);
                }
            }

            // An element with no exact or near match produces no proposal and does not appear in
            // the result.
            if (sammelliste.Count > 1)
            {
                ergebnis.Add(ErzeugeVorschlag(sammelliste, istExakt: false));
                foreach (int idx in indizesInVorschlag)
                {
                    verwendet.Add(idx);
                }
            }
        }

        // Sorting makes the output order independent of input order. A null Ort sorts before any
        // place under the ordinal comparer.
        return ergebnis
            .OrderBy(v => v.VorgeschlagenerName, StringComparer.Ordinal)
            .ThenBy(v => v.Ort, StringComparer.Ordinal)
            .ToList();
    }

    private static ZusammenfuehrVorschlag<T> ErzeugeVorschlag<T>(
        List<ZuPruefendesElement<T>> elemente,
        bool istExakt)
    {
        // Der (normalisiert!) häufigste Name bestimmt den Vorschlag; Gleichstand: lexikographisch - PRD 5.1.2.2.
        string vorgeschlagenerName = elemente
            .GroupBy(e => NormName(e.Name))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.OrderBy(n => n.Name, StringComparer.Ordinal).First().Name) // Original-Schreibweise, lexikographisch kleinste der Gruppe
            .FirstOrDefault() ?? string.Empty;

        // Der gewählte Ort (falls vorhanden): deterministisch häufigste Ortsschreibweise, Gleichstand: lexikographisch
        string? Ort = elemente
            .Select(e => e.Ort)
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .GroupBy(o => NormName(o))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.First())
            .FirstOrDefault();

        // Drops blank names and exact repeats. Spellings that differ only in case stay separate
        // entries.
        IReadOnlyList<string> vorkommendeNamen = elemente
            .Select(e => e.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n =>
                n,
                StringComparer.Ordinal) // Ordinal, da Großschreibung signifikant ist
            .ToList();

        // Sources keep the order of the element list: the reference group first, then the merged
        // groups in index order.
        return new ZusammenfuehrVorschlag<T>(
            VorgeschlagenerName: vorgeschlagenerName,
            Ort: Ort,
            Quellen: elemente.Select(e => e.Quelle).ToList(),
            VorkommendeNamen: vorkommendeNamen,
            IstExakt: istExakt);
    }
}
