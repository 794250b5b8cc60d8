/*
 * Provides the shared A4 page geometry, German number and date formatting, and low-level drawing
 * helpers that the layout classes use. It also defines LayoutState, which owns the PDF document,
 * the current page, the fonts, brushes and pens. A layout gets a LayoutState from Begin, which
 * registers the Syncfusion license before the document is created. It then draws by moving the
 * shared LayoutState.Y cursor down the page through DrawParagraph, DrawCentered and DrawRow. All
 * coordinates are absolute points because the document margins are set to zero, so the Margin
 * constants alone define the content area. The caller takes the bytes from Save and then disposes
 * the state, which releases the fonts and the document.
 */
using System.Globalization;
using PersonalRechnung.Core;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Gemeinsame Grundlagen der Syncfusion-PDF-Ausgabe: Seitenformat, Schriften, Farben, Texthilfen.
/// </summary>
public static class PdfLayoutContext
{
    /// <summary>
    /// Points per millimetre (72 pt per inch, 25.4 mm per inch), about 2.835, so the 20 mm Margin
    /// is about 56.69 pt.
    /// </summary>
    public const float Mm = 72f / 25.4f;
    public const float PageWidth = 595.28f;   // A4, in pt
    public const float PageHeight = 841.89f;
    public const float Margin = Mm * 20;
    /// <summary>
    /// About 595.28 − 2 × 56.69 = 481.89 pt; the table column widths in the layouts add up to this
    /// value.
    /// </summary>
    public const float ContentWidth = PageWidth - (2 * Margin);
    /// <summary>
    /// About 785.2 pt, the lowest Y that content may reach before a page break.
    /// </summary>
    public const float ContentBottom = PageHeight - Margin;

    /// <summary>
    /// German culture used for every number and date string below, giving comma decimals and dot
    /// grouping, e.g. 1234.5m becomes "1.234,50".
    /// </summary>
    internal static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    internal static readonly Color TextColor = Color.FromArgb(34, 34, 34);
    internal static readonly Color MutedColor = Color.FromArgb(85, 85, 85);
    internal static readonly Color LightGrayColor = Color.FromArgb(153, 153, 153);
    internal static readonly Color HeaderBackColor = Color.FromArgb(240, 240, 240);
    internal static readonly Color HeaderLineColor = Color.FromArgb(204, 204, 204);
    internal static readonly Color RowLineColor = Color.FromArgb(238, 238, 238);

    /// <summary>
    /// The returned state owns the document and fonts, and the caller must dispose it. The result
    /// of EnsureRegistered is not checked, so a document is created whether or not a license was
    /// found.
    /// </summary>
    public static LayoutState Begin(string? titel = null, string? autor = null, string? creator = null)
    {
        SyncfusionLicense.EnsureRegistered();
        return new LayoutState(titel, autor, creator);
    }

    public static string Euro(Money betrag) => Euro(betrag.ToDecimal());
    public static string Euro(decimal betrag) => betrag.ToString("N2", De) + " €";

    public static string Nummer(decimal wert) => wert.ToString("N2", De);

    public static string FormatDate(DateOnly datum) => datum.ToString("d", De);
    /// <summary>
    /// A null date yields an empty string, which DrawAligned then skips entirely.
    /// </summary>
    public static string FormatDate(DateOnly? datum) => datum is { } d ? FormatDate(d) : string.Empty;
    /// <summary>
    /// Fixed ISO pattern, so the culture has no effect on the result.
    /// </summary>
    public static string DatumIso(DateOnly datum) => datum.ToString("yyyy-MM-dd", De);

    /// <summary>Zeichnet einen Text mit horizontaler (und vertikaler, innerhalb der Zellhöhe) Ausrichtung.</summary>
    public static void DrawAligned(PdfGraphics graphics, string text, PdfFont font, PdfBrush brush, float x, float y, float width, float height, PdfTextAlignment alignment)
    {
        // Null or empty text draws nothing, so blank cells show only the row background and line.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var size = font.MeasureString(text);
        // Example: width 100 and text 40 pt wide give x + 30 for Center and x + 60 for Right; any
        // other alignment value starts at x.
        var drawX = alignment switch
        {
            PdfTextAlignment.Center => x + ((width - size.Width) / 2),
            PdfTextAlignment.Right => x + width - size.Width,
            _ => x
        };
        // Vertical centring: height 20 and text height 12 give y + 4. Text taller than the cell is
        // clamped to the top edge instead of moving above y. Text wider than the cell is neither
        // clipped nor wrapped.
        var drawY = y + Math.Max(0, (height - size.Height) / 2);
        graphics.DrawString(text, font, brush, new PointF(drawX, drawY));
    }

    public static void DrawParagraph(LayoutState s, string text, PdfFont font, float width = ContentWidth)
    {
        // Line breaks become spaces and runs of spaces collapse, so the paragraph is rewrapped
        // from single words.
        var wörter = text.Replace("\r", " ").Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var zeile = string.Empty;
        foreach (var wort in wörter)
        {
            var kandidat = zeile.Length == 0 ? wort : zeile + " " + wort;
            // Greedy wrap: a word that would overflow the line flushes the current line first. The
            // zeile.Length check lets a single word wider than width stand alone on its own line
            // instead of producing an empty line.
            if (font.MeasureString(kandidat).Width > width && zeile.Length > 0)
            {
                // Lines always start at Margin whatever width is, and the fixed 13.2 pt advance
                // ignores the font size; no new page is started here.
                s.Graphics.DrawString(zeile, font, s.TextBrush, new PointF(Margin, s.Y));
                s.Y += 13.2f;
                zeile = wort;
            }
            else
            {
                zeile = kandidat;
            }
        }

        // Flushes the last partial line; empty or whitespace-only text draws nothing and leaves Y
        // unchanged.
        if (zeile.Length > 0)
        {
            s.Graphics.DrawString(zeile, font, s.TextBrush, new PointF(Margin, s.Y));
            s.Y += 13.2f;
        }
    }

    public static void DrawCentered(LayoutState s, string text, PdfFont font, PdfBrush brush, float height = 12)
    {
        DrawAligned(s.Graphics, text, font, brush, Margin, s.Y, ContentWidth, height, PdfTextAlignment.Center);
        s.Y += height;
    }

    /// <summary>
    /// Draws one table row at the current Y across the content width: an optional background, each
    /// cell padded by 4 pt on both sides, then a separator line. For data rows werte must hold at
    /// least columns.Length strings; for header rows werte is ignored and the column titles are
    /// used.
    /// </summary>
    public static void DrawRow(LayoutState s, Column[] columns, float height, PdfFont font, PdfBrush? background, PdfBrush textBrush, string[]? werte = null, bool isHeader = false)
    {
        if (background is not null)
        {
            s.Graphics.DrawRectangle(background, new RectangleF(Margin, s.Y, ContentWidth, height));
        }

        var x = Margin;
        for (var i = 0; i < columns.Length; i++)
        {
            var column = columns[i];
            var inhalt = isHeader ? column.Title : werte![i];
            DrawAligned(s.Graphics, inhalt, font, textBrush, x + 4, s.Y, column.Width - (2 * 4), height, column.Alignment);
            x += column.Width;
        }

        s.Y += height;
        // The line is drawn after Y advances, so it lies on the row's lower edge; header rows get
        // the darker, thicker HeaderPen.
        s.Graphics.DrawLine(isHeader ? s.HeaderPen : s.LinePen, Margin, s.Y, Margin + ContentWidth, s.Y);
    }
}

/// <summary>Eine Tabellenspalte: Überschrift, Breite und Ausrichtung.</summary>
public sealed record Column(string Title, float Width, PdfTextAlignment Alignment);

/// <summary>
/// Hält Dokument, aktuelle Seite und den geteilten Zeichen-Zustand (Schriften, Farben).
/// </summary>
public sealed class LayoutState : IDisposable
{
    private readonly PdfTrueTypeFont _body;
    private readonly PdfTrueTypeFont _bodyBold;
    private readonly PdfTrueTypeFont _small;
    private readonly PdfTrueTypeFont _footer;
    private readonly PdfTrueTypeFont _title;
    private readonly PdfTrueTypeFont _heading;

    /// <summary>
    /// Creates a PDF/A-3B document marked as Factur-X at the Extended ZUGFeRD level and sets each
    /// metadata field only when its value is not blank. It creates the fonts and drawing tools once
    /// for all pages, then opens the first page with Y at the top margin.
    /// </summary>
    public LayoutState(string? titel = null, string? autor = null, string? creator = null)
    {
        Document = new PdfDocument(PdfConformanceLevel.Pdf_A3B);
        Document.ZugferdConformanceLevel = ZugferdConformanceLevel.Extended;
        Document.ZugferdVersion = ZugferdVersion.Factur_X;

        if (!string.IsNullOrWhiteSpace(titel))
        {
            Document.DocumentInformation.Title = titel;
        }
        if (!string.IsNullOrWhiteSpace(autor))
        {
            Document.DocumentInformation.Author = autor;
        }
        if (!string.IsNullOrWhiteSpace(creator))
        {
            Document.DocumentInformation.Creator = creator;
        }

        Document.PageSettings.Size = PdfPageSize.A4;
        // Zero page margins put (0,0) at the page corner, so every drawing call applies the Margin
        // constants itself.
        Document.PageSettings.Margins.All = 0;
        _body = new PdfTrueTypeFont(PdfFontProvider.Regular, 11);
        _bodyBold = new PdfTrueTypeFont(PdfFontProvider.Bold, 11, PdfFontStyle.Bold);
        _small = new PdfTrueTypeFont(PdfFontProvider.Regular, 9);
        _footer = new PdfTrueTypeFont(PdfFontProvider.Regular, 8);
        _title = new PdfTrueTypeFont(PdfFontProvider.Bold, 18, PdfFontStyle.Bold);
        _heading = new PdfTrueTypeFont(PdfFontProvider.Bold, 13, PdfFontStyle.Bold);

        TextBrush = new PdfSolidBrush(PdfLayoutContext.TextColor);
        MutedBrush = new PdfSolidBrush(PdfLayoutContext.MutedColor);
        LightBrush = new PdfSolidBrush(PdfLayoutContext.LightGrayColor);
        HeaderBrush = new PdfSolidBrush(PdfLayoutContext.HeaderBackColor);
        HeaderPen = new PdfPen(PdfLayoutContext.HeaderLineColor, 0.75f);
        LinePen = new PdfPen(PdfLayoutContext.RowLineColor, 0.5f);

        Page = Document.Pages.Add();
        Y = PdfLayoutContext.Margin;
    }

    public PdfDocument Document { get; }
    public PdfPage Page { get; private set; }
    public PdfGraphics Graphics => Page.Graphics;
    /// <summary>
    /// Shared vertical cursor in points. Every drawing helper reads and advances it, and only the
    /// constructor and NewPage reset it.
    /// </summary>
    public float Y { get; set; }

    public PdfFont Body => _body;
    public PdfFont BodyBold => _bodyBold;
    public PdfFont Small => _small;
    public PdfFont Footer => _footer;
    public PdfFont Title => _title;
    public PdfFont Heading => _heading;
    public PdfBrush TextBrush { get; }
    public PdfBrush MutedBrush { get; }
    public PdfBrush LightBrush { get; }
    public PdfBrush HeaderBrush { get; }
    public PdfPen HeaderPen { get; }
    public PdfPen LinePen { get; }

    public void NewPage()
    {
        // The new page becomes Page, so Graphics switches to it; content already drawn stays on
        // the earlier pages.
        Page = Document.Pages.Add();
        Y = PdfLayoutContext.Margin;
    }

    /// <summary>
    /// Serializes the whole document into memory and returns the bytes; this must happen before
    /// Dispose.
    /// </summary>
    public byte[] Save()
    {
        using var result = new MemoryStream();
        Document.Save(result);
        return result.ToArray();
    }

    public void Dispose()
    {
        // The fonts are released before the document that used them.
        _body.Dispose();
        _bodyBold.Dispose();
        _small.Dispose();
        _footer.Dispose();
        _title.Dispose();
        _heading.Dispose();
        Document.Dispose();
    }
}
