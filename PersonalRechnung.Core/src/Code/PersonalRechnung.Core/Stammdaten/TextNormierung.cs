using System.Text;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Text-Normierung für die Duplikat-Erkennung: ordinal verglichen wären »Düsseldorf« und »duesseldorf«
/// verschieden, nach der Normierung sind sie gleich. Dazu eine Edit-Distanz für Tippfehlertoleranz.
/// </summary>
public static class TextNormierung
{
    /// <summary>
    /// Namen normalisieren für die Duplikat-Erkennung; gleich eingegebenem führt zu dem gleichen Normname.
    /// Pipeline: Trim → invariant-Lowercase → Umlaut-Expansion (ä→ae etc.) → Whitespace-Kollaps → Trim →
    /// Satzzeichen (. , ; ! ? -) am Ende ab. Kein Diakritik-Strip und kein Doppelkonsonanten-Merge.
    /// </summary>
    public static string NormName(string? wert)
    {
        // null, empty and whitespace-only values all normalise to "".
        if (string.IsNullOrWhiteSpace(wert)) return string.Empty;

        // Lowercasing comes first, so "Ä" also becomes "ae". Example: " Düsseldorf " becomes
        // "duesseldorf".
        var s = wert.Trim().ToLowerInvariant()
             .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");

        var sb = new StringBuilder(s.Length);
        // Tracks whether the previous character was whitespace, so a run such as " \t " collapses
        // to one space.
        var letztesWar = false;
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!letztesWar) sb.Append(' ');
                letztesWar = true;
            }
            else
            {
                sb.Append(c);
                letztesWar = false;
            }
        }
        // Satzzeichen am Ende streichen; „Duesseldorf." und „Duesseldorf“ werden identisch.
        return sb.ToString().Trim().TrimEnd('.', ',', ';', '!', '?', '-');
    }

    /// <summary>
    /// Ort als Norm-Schlüssel: getrimmte PLZ + normierter Ort (<see cref="NormName"/>), durch Leerzeichen getrennt.
    /// </summary>
    public static string NormOrt(string? plz, string? ort)
    {
        var ortRoh = NormName(ort);
        // Example: PLZ " 40210" and Ort "Düsseldorf" give "40210 duesseldorf". Without a PLZ the
        // outer Trim drops the leading space, giving "duesseldorf".
        return ((string.IsNullOrWhiteSpace(plz) ? string.Empty : plz.Trim()) + " " + ortRoh).Trim();
    }

    /// <summary>Levenshtein-Distanz — eine Einfüge, Lösch- oder Substitutions-Operation zählt je 1.</summary>
    /// <remarks>
    /// Fuer die Duplikat-Erkennung: »duesseldorf« vs »duesseldorff« sind nach <see cref="NormName"/> noch
    /// literal verschieden, ihre Distanz ist aber 1 — damit wird der Vergleich tippfehlertolerant.
    /// Klassische O(n*m)-DP mit zwei Zeilen-Buffers der Länge von <paramref name="b"/> + 1.
    /// </remarks>
    public static int EditDistanz(string a, string b)
    {
        // Covers the case where both arguments are the same reference, including both null.
        if (ReferenceEquals(a, b)) return 0;
        // A null b counts as length 0.
        if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
        if (string.IsNullOrEmpty(b)) return a.Length;

        var n = a.Length;
        var m = b.Length;

        var prev = new int[m + 1];
        var curr = new int[m + 1];
        // Row zero holds the distance from the empty prefix of a to the first j characters of b,
        // which is j.
        for (var j = 0; j <= m; j++) prev[j] = j;

        for (var i = 1; i <= n; i++)
        {
            curr[0] = i;
            for (var j = 1; j <= m; j++)
            {
                var kosten = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are insertion, deletion and substitution, which costs 0 when the
                // characters match.
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + kosten);
            }
            (prev, curr) = (curr, prev);
        }
        // After the final swap, prev holds the last row. Example: "duesseldorf" against
        // "duesseldorff" gives 1.
        return prev[m];
    }
}
