// Stand-in for Syncfusion (not served by NuGet here): graphics, fonts, brushes and pens, handed on to PDFsharp.
using System.Collections.Concurrent;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

public enum PdfFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

public enum PdfTextAlignment { Left, Center, Right, Justify }

public abstract class PdfBrush
{
    internal abstract XBrush ToXBrush();
}

public sealed class PdfSolidBrush(Color color) : PdfBrush
{
    public Color Color { get; } = color;
    internal override XBrush ToXBrush() => new XSolidBrush(Color.ToX());
}

public sealed class PdfPen(Color color, float width = 1f)
{
    public Color Color { get; } = color;
    public float Width { get; } = width;
    internal XPen ToXPen() => new(Color.ToX(), Width);
}

public abstract class PdfFont
{
    private static readonly XGraphics Measure =
        XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

    internal abstract XFont XFont { get; }

    public float Size { get; protected init; }

    public SizeF MeasureString(string text)
    {
        lock (Measure)
        {
            var size = Measure.MeasureString(text ?? string.Empty, XFont);
            return new SizeF((float)size.Width, (float)size.Height);
        }
    }
}

/// <summary>A TrueType font read from the given file; PDFsharp embeds it (subset) into the PDF.</summary>
public sealed class PdfTrueTypeFont : PdfFont, IDisposable
{
    public PdfTrueTypeFont(string fontPath, float size, PdfFontStyle style = PdfFontStyle.Regular)
    {
        Size = size;
        Style = style;
        // The file already carries its weight; the style is only recorded, so no simulated bold on top.
        XFont = new XFont(FileFontResolver.Register(fontPath), size, XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));
    }

    public PdfFontStyle Style { get; }

    internal override XFont XFont { get; }

    public void Dispose() { }
}

/// <summary>Serves each registered TTF path as its own font family to PDFsharp.</summary>
internal sealed class FileFontResolver : IFontResolver
{
    private static readonly FileFontResolver Instance = new();
    private static readonly ConcurrentDictionary<string, string> PathByFace = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte[]> Bytes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    private static IFontResolver? _previous;

    internal static string Register(string path)
    {
        lock (Gate)
        {
            if (!ReferenceEquals(GlobalFontSettings.FontResolver, Instance))
            {
                _previous = GlobalFontSettings.FontResolver;
                GlobalFontSettings.FontResolver = Instance;
            }
        }

        var full = Path.GetFullPath(path);
        var face = "sf-file:" + full;
        PathByFace.TryAdd(face, full);
        return face;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => PathByFace.ContainsKey(familyName) ? new FontResolverInfo(familyName) : _previous?.ResolveTypeface(familyName, bold, italic);

    public byte[]? GetFont(string faceName)
        => PathByFace.TryGetValue(faceName, out var path)
            ? Bytes.GetOrAdd(path, File.ReadAllBytes)
            : _previous?.GetFont(faceName);
}

/// <summary>Draws on one page; coordinates in points from the top-left corner, text anchored at its top-left.</summary>
public sealed class PdfGraphics
{
    private readonly XGraphics _gfx;

    internal PdfGraphics(XGraphics gfx) => _gfx = gfx;

    internal void Close() => _gfx.Dispose();

    public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point)
        => DrawString(s, font, brush, point.X, point.Y);

    public void DrawString(string s, PdfFont font, PdfBrush brush, float x, float y)
    {
        if (!string.IsNullOrEmpty(s))
        {
            _gfx.DrawString(s, font.XFont, brush.ToXBrush(), x, y, XStringFormats.TopLeft);
        }
    }

    public void DrawRectangle(PdfBrush brush, RectangleF rect)
        => _gfx.DrawRectangle(brush.ToXBrush(), rect.X, rect.Y, rect.Width, rect.Height);

    public void DrawLine(PdfPen pen, float x1, float y1, float x2, float y2)
        => _gfx.DrawLine(pen.ToXPen(), x1, y1, x2, y2);
}

internal static class ColorExtensions
{
    internal static XColor ToX(this Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);
}
