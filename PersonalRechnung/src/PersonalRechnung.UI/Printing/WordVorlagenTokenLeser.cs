/*
 * Collects placeholder names from a .docx template without Word: it opens the file as a zip and
 * scans its body, header and footer XML with regular expressions. Each part is searched in three
 * passes: MERGEFIELD names in w:instrText field codes, then in w:fldSimple instr attributes, then
 * tokens that PlaceholderSyntax.Extract finds in decoded w:t text. Every pass shares one result
 * list and one case-insensitive set through Sammle and Fuege, so each name appears once, in
 * first-found order and first spelling. The result is ordered by part and pass, not by position in
 * the document.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PersonalRechnung.Printing;

/// <summary>
/// Liest die Dokumentvariablen einer .docx-Vorlage direkt aus dem Word-Markup,
/// ohne Word (kein COM, reine Zip/XML-Auswertung).
/// Quellen: die <c>w:instrText</c>- und <c>w:fldSimple</c>-Felder (<c>MERGEFIELD</c>) und
/// jeder sichtbare <c>w:t</c>-Text, in den Platzhalter von Hand eingegeben wurden.
/// </summary>
public sealed class WordVorlagenTokenLeser : IVorlagenTokenLeser
{
    // .docx (OOXML-Zip) kennt mehrere Hauptteile: word/document.xml,
    // word/header*.xml und word/footer*.xml. Platzhalter können überall
    // vorkommen — nicht nur im Body. Reihenfolge: Body, dann Header, dann Footer.
    private static readonly Regex PartRegex = new(
        @"^word/(document|header\d*|footer\d*)\.xml$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each instrText element is matched on its own, and Singleline lets its content span line
    /// breaks.
    /// </summary>
    private static readonly Regex InstrTextRegex = new(
        @"<w:instrText[^>]*>(?<code>.*?)</w:instrText>", RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex InstrAttributeRegex = new(
        @"<w:fldSimple[^>]*w:instr=""(?<code>[^""]*)""", RegexOptions.Compiled);

    /// <summary>
    /// The name stops at a quote, whitespace or backslash, so in MERGEFIELD KundenName \*
    /// MERGEFORMAT only KundenName is taken, and a quoted name loses its quotes.
    /// </summary>
    private static readonly Regex MergeFieldRegex = new(
        @"MERGEFIELD\s+""?(?<name>[^""\s\\]+)""?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex TextRegex = new(
        @"<w:t[^>]*>(?<text>.*?)</w:t>", RegexOptions.Compiled | RegexOptions.Singleline);

    public IReadOnlyList<string> LiesTokens(string dateiPfad)
    {
        // A null or blank path also throws FileNotFoundException rather than an argument
        // exception.
        if (string.IsNullOrWhiteSpace(dateiPfad) || !File.Exists(dateiPfad))
        {
            throw new FileNotFoundException("Vorlagendatei nicht gefunden.", dateiPfad);
        }

        using var archiv = ZipFile.OpenRead(dateiPfad);

        // Sorts the body (0), then headers (1), then footers (2), each group by name, for example
        // document.xml, header1.xml, header2.xml, footer1.xml. Within a group, header10.xml sorts
        // before header2.xml.
        var parts = archiv.Entries
            .Where(eintrag => PartRegex.IsMatch(eintrag.FullName))
            .OrderBy(eintrag => TeilReihenfolge(eintrag.FullName), Comparer<int>.Default)
            .ThenBy(eintrag => eintrag.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Thrown only when no body, header or footer part exists.
        if (parts.Count == 0)
        {
            throw new InvalidOperationException("Kein Word-Dokument (word/document.xml fehlt).");
        }

        var gefunden = new List<string>();
        // Case-insensitive: Netto and NETTO count once, and the first spelling is kept.
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var eintrag in parts)
        {
            using var stream = eintrag.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            Sammle(reader.ReadToEnd(), gefunden, gesehen);
        }

        return gefunden;
    }

    /// <summary>
    /// Null becomes an empty string, which yields an empty list. There is no zip handling or part
    /// ordering here.
    /// </summary>
    public static IReadOnlyList<string> LiesTokensAusXml(string documentXml)
    {
        var gefunden = new List<string>();
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Sammle(documentXml ?? string.Empty, gefunden, gesehen);
        return gefunden;
    }

    private static int TeilReihenfolge(string partName) =>
        partName.Contains("header", StringComparison.OrdinalIgnoreCase) ? 1
        : partName.Contains("footer", StringComparison.OrdinalIgnoreCase) ? 2
        : 0;

    private static void Sammle(string xml, List<string> gefunden, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return;
        }

        foreach (Match m in InstrTextRegex.Matches(xml))
        {
            SammleMergeFields(m.Groups["code"].Value, gefunden, seen);
        }

        foreach (Match m in InstrAttributeRegex.Matches(xml))
        {
            SammleMergeFields(m.Groups["code"].Value, gefunden, seen);
        }

        foreach (Match m in TextRegex.Matches(xml))
        {
            // Die w:t-Elemente sind XML-escaped (&lt;&lt;Name&gt;&gt;) — daher vor
            // dem Abgleich dekodieren.
            var text = WebUtility.HtmlDecode(m.Groups["text"].Value);
            foreach (var token in PlaceholderSyntax.Extract(text))
            {
                Fuege(token, gefunden, seen);
            }
        }
    }

    private static void SammleMergeFields(string feldAnweisung, List<string> gefunden, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(feldAnweisung))
        {
            return;
        }

        foreach (Match m in MergeFieldRegex.Matches(feldAnweisung))
        {
            Fuege(m.Groups["name"].Value.Trim(), gefunden, seen);
        }
    }

    private static void Fuege(string token, List<string> gefunden, HashSet<string> seen)
    {
        // Empty names are skipped. HashSet.Add returns false for a repeat, so the list keeps only
        // first occurrences.
        if (token.Length > 0 && seen.Add(token))
        {
            gefunden.Add(token);
        }
    }
}
