using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Sammelt die dublettenrelevanten Kerndaten eines gespeicherten <see cref="Artikel"/>-Stamms für die
/// Zusammenführungsprüfung (PRD 5.1.2.2).
/// </summary>
public static class ArtikelStammExtraktion
{
    /// <summary>
    /// Liefert <c>true</c> genau dann, wenn der Stamm-Artikel die Mindest-Anforderungen für die Dubletten-
    /// Prüfung erfüllt (Bezeichnung vorhanden - ohne diese kann kein aussagekräftiger Name vorgeschlagen werden).
    /// </summary>
    public static bool IstPruefRelevant(Artikel? a) =>
        a is not null && !string.IsNullOrWhiteSpace(a.Bezeichnung);

    /// <summary>
    /// Sammelt alle relevanten <see cref="Artikel"/>-Stammdaten als prüfungsfähige Elemente.
    /// </summary>
    public static IReadOnlyList<ZuPruefendesElement<Artikel>> SammleKandidaten(
        IEnumerable<Artikel> artikel)
    {
        // Only the sequence must be non-null; null entries inside it are skipped.
        ArgumentNullException.ThrowIfNull(artikel);

        List<ZuPruefendesElement<Artikel>> kandidaten = new();

        foreach (Artikel a in artikel)
        {
            // Null entries and unnamed articles are dropped silently; unlike positions, an article
            // id does not exclude anything here.
            if (!IstPruefRelevant(a))
            {
                continue;
            }

            // A blank unit becomes null, as for positions, so "" and " " both mean no Ort and
            // group together.
            kandidaten.Add(new ZuPruefendesElement<Artikel>(
                Quelle: a,
                Name: a.Bezeichnung,
                Ort: string.IsNullOrWhiteSpace(a.Einheit) ? null : a.Einheit));
        }

        // Keeps input order; empty when no article qualifies.
        return kandidaten;
    }

    /// <summary>
    /// Erstellt Zusammenführungsvorschläge aus allen Stamm-Artikeln (namensgleich bei gleichem Ort sowie
    /// namensähnlich/Tippfehler in der Schreibweise bei gleichem, gesetztem Ort - PRD 5.1.2.2).
    /// </summary>
    public static IReadOnlyList<ZusammenfuehrVorschlag<Artikel>> ErstelleVorschlaege(
        IEnumerable<Artikel> artikel,
        int maxTippfehlerDistanz = DuplikatErkennung.MaxTippfehlerDistanz)
        => DuplikatErkennung.Gruppiere(SammleKandidaten(artikel), maxTippfehlerDistanz);
}
