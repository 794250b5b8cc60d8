/*
 * Fills a .docx template held in memory and returns the filled bytes. Fuelle opens an editable
 * copy and collects the main body plus every header and footer root. For each root it first
 * expands the position table rows, then replaces the remaining fields. Fields are recognised in
 * three forms: simple fields, complex fields spread over several runs, and typed <<Name>> text.
 * Each field is replaced by a new run that carries the field's formatting. The Logo field becomes
 * an inline picture stored as an image part of the part that shows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PersonalRechnung.Printing.DocumentFields;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace PersonalRechnung.Printing;

/// <summary>
/// Füllt eine .docx-Vorlage mit einem <see cref="FlatDocumentData"/>: Seriendruckfelder
/// (<c>MERGEFIELD</c>, einfach und zusammengesetzt) und <c>&lt;&lt;Name&gt;&gt;</c>-Platzhalter
/// in Text, Kopf- und Fußzeilen. Die Tabellenzeile(n) von <c>TableStart:Positionen</c> bis
/// <c>TableEnd:Positionen</c> werden je Positionszeile wiederholt.
/// </summary>
public static class WordVorlagenFueller
{
    /// <summary>
    /// Captures the name after MERGEFIELD, quoted or not, stopping at whitespace, a quote or a
    /// backslash, so switches are excluded. Example: MERGEFIELD "Datum" \* MERGEFORMAT yields
    /// Datum.
    /// </summary>
    private static readonly Regex MergeFieldRegex = new(
        @"MERGEFIELD\s+""?(?<name>[^""\s\\]+)""?", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static byte[] Fuelle(byte[] vorlage, FlatDocumentData daten)
    {
        // An expandable stream holding a copy of the template, so the package can grow while being
        // edited without touching the caller's array.
        using var stream = new MemoryStream();
        stream.Write(vorlage);
        using (var dokument = WordprocessingDocument.Open(stream, isEditable: true))
        {
            // Throws when the package has no main document part.
            var main = dokument.MainDocumentPart
                       ?? throw new InvalidOperationException("Kein Word-Dokument (word/document.xml fehlt).");

            var wurzeln = new List<OpenXmlElement>();
            if (main.Document is not null) wurzeln.Add(main.Document);
            // The cast to a nullable element lets OfType drop header or footer roots that are
            // null.
            wurzeln.AddRange(main.HeaderParts.Select(h => (OpenXmlElement?)h.Header).OfType<OpenXmlElement>());
            wurzeln.AddRange(main.FooterParts.Select(f => (OpenXmlElement?)f.Footer).OfType<OpenXmlElement>());

            foreach (var wurzel in wurzeln)
            {
                // Positions must come first: the general pass would turn the TableStart and
                // TableEnd markers into empty text, and then the range could no longer be found.
                FuellePositionen(wurzel, daten);
                // The logo image must be added to the same part whose markup references it.
                var teil = ((OpenXmlPartRootElement)wurzel).OpenXmlPart!;
                // The Lazy creates the image part only when a Logo field is met in this root, and
                // at most once per root; every Logo field there reuses a clone of that run.
                FuelleFelder(wurzel, name => Wert(daten.Fields, name),
                    new Lazy<Run?>(() => LogoLauf(teil, daten.Fields.GetValueOrDefault(DocumentFieldKeys.Logo))));
            }
        }
        // Read only after the document has been disposed, because disposing writes the edited
        // parts back into the stream.
        return stream.ToArray();
    }

    /// <summary>Wiederholt den Positionsbereich der Tabelle je Positionszeile.</summary>
    private static void FuellePositionen(OpenXmlElement wurzel, FlatDocumentData daten)
    {
        // Takes rows holding the start marker that have no nested row also holding it, so for
        // nested tables only the inner row is used. ToList fixes this set before any rows are
        // inserted or removed.
        foreach (var startZeile in wurzel.Descendants<TableRow>()
                     .Where(z => Enthaelt(z, DocumentFieldKeys.PositionTableStart)
                                 && !z.Descendants<TableRow>().Any(innen => Enthaelt(innen, DocumentFieldKeys.PositionTableStart))).ToList())
        {
            var bereich = new List<TableRow> { startZeile };
            // A row holding both markers is a one-row range. Otherwise the following sibling rows
            // are collected up to and including the first one with the end marker, or up to the
            // table's end if none has it.
            if (!Enthaelt(startZeile, DocumentFieldKeys.PositionTableEnd))
            {
                foreach (var zeile in startZeile.ElementsAfter().OfType<TableRow>())
                {
                    bereich.Add(zeile);
                    if (Enthaelt(zeile, DocumentFieldKeys.PositionTableEnd)) break;
                }
            }

            // Each range row is cloned per position and inserted before the start row, keeping
            // position order; row values win over document fields. Example: three positions over a
            // two-row range yield six rows. With no positions, the range simply disappears.
            foreach (var position in daten.PositionRows)
            {
                foreach (var zeile in bereich)
                {
                    var kopie = (TableRow)zeile.CloneNode(true);
                    FuelleFelder(kopie, name => Wert(position.Values, name) ?? Wert(daten.Fields, name));
                    startZeile.InsertBeforeSelf(kopie);
                }
            }

            // The clones no longer contain markers, because Wert returns empty text for TableStart
            // and TableEnd names.
            foreach (var zeile in bereich) zeile.Remove();
        }
    }

    private static bool Enthaelt(OpenXmlElement element, string feld) =>
        FeldNamen(element).Contains(feld, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Instruction texts of complex fields are joined over the whole element, each followed by a
    /// space so adjacent fields' codes do not run together.
    /// </summary>
    private static IEnumerable<string> FeldNamen(OpenXmlElement element)
    {
        foreach (var feld in element.Descendants<SimpleField>())
            if (FeldName(feld.Instruction?.Value) is { } name) yield return name;

        var anweisungen = string.Concat(element.Descendants<FieldCode>().Select(c => c.Text + " "));
        foreach (Match m in MergeFieldRegex.Matches(anweisungen))
            yield return m.Groups["name"].Value;

        foreach (var text in element.Descendants<Text>())
            foreach (var name in PlaceholderSyntax.Extract(text.Text))
                yield return name;
    }

    /// <summary>
    /// Null for anything that is not a MERGEFIELD, such as a page field, which is then left as it
    /// is.
    /// </summary>
    private static string? FeldName(string? anweisung)
    {
        var m = MergeFieldRegex.Match(anweisung ?? string.Empty);
        return m.Success ? m.Groups["name"].Value : null;
    }

    /// <summary>Setzt die Werte aller Felder und Platzhalter unterhalb von <paramref name="element"/> ein.</summary>
    private static void FuelleFelder(OpenXmlElement element, Func<string, string?> wertFuer, Lazy<Run?>? logo = null)
    {
        // Einfache Felder: <w:fldSimple w:instr="MERGEFIELD Name">
        foreach (var feld in element.Descendants<SimpleField>().ToList())
        {
            // Simple fields that are not MERGEFIELDs stay. The first run format found inside the
            // field is reused for the replacement.
            if (FeldName(feld.Instruction?.Value) is not { } name) continue;
            var format = feld.Descendants<RunProperties>().FirstOrDefault();
            feld.InsertBeforeSelf(LaufFuer(name, format, wertFuer, logo));
            feld.Remove();
        }

        // Zusammengesetzte Felder: fldChar begin … instrText … separate … Ergebnis … end
        var laeufe = element.Descendants<Run>().ToList();
        // The outer loop finds begin characters. From there the inner loop counts depth so that
        // nested fields are passed over. It gathers instruction text only at depth 1 before the
        // separator, and takes the format of the first result-text run.
        for (var i = 0; i < laeufe.Count; i++)
        {
            if (laeufe[i].GetFirstChild<FieldChar>()?.FieldCharType?.Value != FieldCharValues.Begin) continue;

            var tiefe = 0;
            var imCode = true;
            var code = new StringBuilder();
            RunProperties? format = null;
            var ende = -1;
            for (var j = i; j < laeufe.Count && ende < 0; j++)
            {
                foreach (var kind in laeufe[j].ChildElements)
                {
                    if (kind is FieldChar zeichen)
                    {
                        var typ = zeichen.FieldCharType?.Value;
                        if (typ == FieldCharValues.Begin) tiefe++;
                        else if (typ == FieldCharValues.Separate && tiefe == 1) imCode = false;
                        else if (typ == FieldCharValues.End && --tiefe == 0) { ende = j; break; }
                    }
                    else if (kind is FieldCode anweisung && tiefe == 1 && imCode)
                    {
                        code.Append(anweisung.Text);
                    }
                    else if (kind is Text && !imCode && tiefe == 1)
                    {
                        format ??= laeufe[j].RunProperties;
                    }
                }
            }
            // A field without a matching end stops processing of all further complex fields in
            // this element.
            if (ende < 0) break;

            // Only MERGEFIELDs are replaced: every run from begin to end, including the old
            // result, is removed. Other fields are kept and skipped past.
            if (FeldName(code.ToString()) is { } name)
            {
                laeufe[i].InsertBeforeSelf(LaufFuer(name, format ?? laeufe[i].RunProperties, wertFuer, logo));
                for (var k = i; k <= ende; k++) laeufe[k].Remove();
            }
            i = ende;
        }

        // Von Hand geschriebene Platzhalter: <<Name>>
        foreach (var text in element.Descendants<Text>().ToList())
        {
            if (!text.Text.Contains("<<", StringComparison.Ordinal)) continue;
            // Unknown names become empty text. Line breaks in a value become Break elements after
            // the Text. Example: "A\r\nB" yields Text "A", Break, Text "B", with spaces preserved.
            var zeilen = PlaceholderSyntax.Muster.Replace(text.Text, m => wertFuer(m.Groups["name"].Value) ?? string.Empty)
                .Replace("\r\n", "\n").Split('\n');
            text.Text = zeilen[0];
            text.Space = SpaceProcessingModeValues.Preserve;
            OpenXmlElement letztes = text;
            for (var i = 1; i < zeilen.Length; i++)
            {
                letztes = letztes.InsertAfterSelf(new Break());
                letztes = letztes.InsertAfterSelf(new Text(zeilen[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
        }
    }

    /// <summary>Das Logo-Feld wird zum Bild, sofern eines da ist; jedes andere Feld zu seinem Text.</summary>
    private static Run LaufFuer(string name, RunProperties? format, Func<string, string?> wertFuer, Lazy<Run?>? logo) =>
        string.Equals(name, DocumentFieldKeys.Logo, StringComparison.OrdinalIgnoreCase) && logo?.Value is { } bild
            ? (Run)bild.CloneNode(true)
            : NeuerLauf(format, wertFuer(name));

    /// <summary>Die Logodatei als Bild in <paramref name="teil"/>, höchstens 4 × 2 cm; <c>null</c> ohne lesbares Bild.</summary>
    private static Run? LogoLauf(OpenXmlPart teil, string? pfad)
    {
        // File.Exists is false for null or missing paths, so no codec is created for them. A file
        // SkiaSharp cannot decode also yields no codec, and then no picture is made.
        using var codec = File.Exists(pfad) ? SKCodec.Create(pfad) : null;
        if (codec is null) return null;

        // The content type comes from the decoded format, e.g. Png gives image/png.
        var bildTeil = teil.AddNewPart<ImagePart>("image/" + codec.EncodedFormat.ToString().ToLowerInvariant(), null);
        using (var datei = File.OpenRead(pfad!)) bildTeil.FeedData(datei);
        // At 360000 EMU per centimetre the box is 1440000 × 720000 EMU, i.e. 4 × 2 cm; taking the
        // smaller factor keeps the aspect ratio. Example: 400 × 100 pixels gives min(3600, 7200) =
        // 3600, which is 1440000 × 360000 EMU, or 4 × 1 cm.
        var faktor = Math.Min(1440000.0 / codec.Info.Width, 720000.0 / codec.Info.Height); // EMU je Pixel
        long breite = (long)(codec.Info.Width * faktor), hoehe = (long)(codec.Info.Height * faktor);
        // One above the highest docPr id already in the part, or 1 when there is none.
        var id = teil.RootElement!.Descendants<DW.DocProperties>().Select(d => d.Id?.Value ?? 0U).DefaultIfEmpty().Max() + 1;

        return new Run(new Drawing(new DW.Inline(
            new DW.Extent { Cx = breite, Cy = hoehe },
            new DW.DocProperties { Id = id, Name = "Logo" },
            new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = Path.GetFileName(pfad) },
                                                   new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = teil.GetIdOfPart(bildTeil) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = breite, Cy = hoehe }),
                                        new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))));
    }

    /// <summary>
    /// The format is cloned so the field's own properties stay in place. Each line of the value
    /// becomes a Text separated by Break; a null value gives one empty Text.
    /// </summary>
    private static Run NeuerLauf(RunProperties? format, string? wert)
    {
        var lauf = new Run();
        if (format is not null) lauf.Append(format.CloneNode(true));

        var zeilen = (wert ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < zeilen.Length; i++)
        {
            if (i > 0) lauf.Append(new Break());
            lauf.Append(new Text(zeilen[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
        return lauf;
    }

    /// <summary>Feldwert; die Tabellenmarken und das Logo (ein Dateipfad, als Bild eingesetzt) bleiben leer.</summary>
    private static string? Wert(IReadOnlyDictionary<string, string> werte, string name)
    {
        // Markers and Logo resolve to empty text, never null. This stops the position pass from
        // falling back to document fields, and a logo without a picture leaves no path text
        // behind.
        if (name.StartsWith("TableStart:", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("TableEnd:", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, DocumentFieldKeys.Logo, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // Exact lookup first, then a case-insensitive scan. Null when the name is absent, which
        // lets the position pass fall back to document fields.
        if (werte.TryGetValue(name, out var wert)) return wert;
        return werte.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
