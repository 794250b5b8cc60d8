namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Name+Ort-Abgleich gegen einen Stammdaten-Pool. Beide Felder werden über <see cref="TextNormierung.NormName"/>
/// normiert. Exakter Treffer: Name und Ort gleich. Tippfehler-Treffer: Ort gleich und nicht leer, Name innerhalb
/// der Edit-Distanz-Schwelle. Kandidat = Feld-Paar (Name, Ort) -> kein Modellverweis.
/// </summary>
public static class StammAbgleich
{
    /// <summary>Ein Treffer (Name, Ort) und ob er exakt ist.</summary>
    public sealed record Treffer(string Name, string Ort, bool IstExakt);

    /// <summary>Kandidaten (Name, Ort) mit Übereinstimmung; sortiert nach Name, dann Ort.</summary>
    public static IReadOnlyList<Treffer> SucheAehnliche(
        string name, string ort, IEnumerable<(string Name, string Ort)> kandidaten,
        int maxTippfehlerDistanz = 1)
    {
        // name and ort may be null; NormName maps them to the empty string.
        ArgumentNullException.ThrowIfNull(kandidaten);

        var nName = TextNormierung.NormName(name);
        var nOrt = TextNormierung.NormName(ort);

        var treffer = new List<Treffer>();
        foreach (var (kName, kOrt) in kandidaten)
        {
            // Candidates with a blank name are never reported, not even as exact matches.
            if (string.IsNullOrWhiteSpace(kName)) continue;
            var kanNameN = TextNormierung.NormName(kName);
            var kanOrtN = TextNormierung.NormName(kOrt);

            // An exact match needs equal normed names and equal normed cities. If both cities are
            // empty, that still counts as exact.
            if (kanNameN == nName && kanOrtN == nOrt)
            {
                treffer.Add(new Treffer(kName, kOrt, IstExakt: true));
                continue;
            }

            // Tippfehler-Treffer nur bei gleichem, nicht leerem Ort.
            if (nOrt.Length > 0 && kanOrtN.Length > 0 && kanOrtN == nOrt
                && TextNormierung.EditDistanz(kanNameN, nName) <= maxTippfehlerDistanz)
            {
                treffer.Add(new Treffer(kName, kOrt, IstExakt: false));
            }
        }
        // Exact and typo hits are mixed in one list. The case-insensitive ordinal sort gives a
        // display order that does not depend on culture.
        return treffer.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(t => t.Ort, StringComparer.OrdinalIgnoreCase)
                      .ToList();
    }
}
