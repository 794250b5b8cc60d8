using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PersonalRechnung.Printing;

/// <summary>
/// Von Hand eingegebene Platzhalter im Vorlagentext: <c>&lt;&lt;Name&gt;&gt;</c>
/// (auch <c>&lt;&lt;TableStart:Positionen&gt;&gt;</c>).
/// </summary>
public static class PlaceholderSyntax
{
    /// <summary>Ein Platzhalter samt Klammern; Gruppe «name» ist der Feldname.</summary>
    public static readonly Regex Muster = new(@"<<\s*(?<name>[A-Za-z0-9_:]+)\s*>>", RegexOptions.Compiled);

    /// <summary>Alle Feldnamen in der Reihenfolge ihres Vorkommens.</summary>
    public static IEnumerable<string> Extract(string text)
    {
        // Null or empty text yields no names instead of throwing.
        if (string.IsNullOrEmpty(text))
            yield break;

        // Whitespace inside the brackets is dropped, so "<< Datum >>" yields "Datum". Names
        // containing hyphens or umlauts do not match.
        foreach (Match m in Muster.Matches(text))
            yield return m.Groups["name"].Value;
    }
}
