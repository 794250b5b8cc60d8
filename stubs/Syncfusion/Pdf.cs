// Stand-in for Syncfusion (not served by NuGet here): document, pages and settings, handed on to PDFsharp.
using PdfSharp.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Sharp = PdfSharp.Pdf;

namespace Syncfusion.Pdf;

public enum PdfConformanceLevel { None, Pdf_A1B, Pdf_A2B, Pdf_A3B }

public enum ZugferdConformanceLevel { None, Minimum, Basic, Comfort, Extended, EN16931 }

public enum ZugferdVersion { ZugferdVersion1_0, ZugferdVersion2_0, Factur_X }

public sealed class PdfDocumentInformation
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Creator { get; set; }
}

public sealed class PdfMargins
{
    public float All { get; set; } = 40f;
}

public static class PdfPageSize
{
    public static readonly Syncfusion.Drawing.SizeF A4 = new(595f, 842f);
}

public sealed class PdfPageSettings
{
    public Syncfusion.Drawing.SizeF Size { get; set; } = PdfPageSize.A4;
    public PdfMargins Margins { get; } = new();
}

public sealed class PdfPage
{
    internal PdfPage(Sharp.PdfPage page, float margin)
    {
        var gfx = XGraphics.FromPdfPage(page);
        if (margin != 0)
        {
            gfx.TranslateTransform(margin, margin);
        }
        Graphics = new PdfGraphics(gfx);
    }

    public PdfGraphics Graphics { get; }
}

public sealed class PdfPageCollection
{
    private readonly PdfDocument _owner;
    private readonly List<PdfPage> _pages = [];

    internal PdfPageCollection(PdfDocument owner) => _owner = owner;

    public int Count => _pages.Count;

    public PdfPage this[int index] => _pages[index];

    public PdfPage Add()
    {
        var page = _owner.Inner.AddPage();
        page.Width = XUnit.FromPoint(_owner.PageSettings.Size.Width);
        page.Height = XUnit.FromPoint(_owner.PageSettings.Size.Height);
        var result = new PdfPage(page, _owner.PageSettings.Margins.All);
        _pages.Add(result);
        return result;
    }

    internal void CloseGraphics() => _pages.ForEach(p => p.Graphics.Close());
}

/// <summary>
/// A PDF document. Conformance and ZUGFeRD settings are only recorded (no PDF/A or Factur-X XMP is written);
/// attachments become embedded files of the PDF.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    internal Sharp.PdfDocument Inner { get; } = new();

    public PdfDocument() : this(PdfConformanceLevel.None) { }

    public PdfDocument(PdfConformanceLevel conformance)
    {
        Conformance = conformance;
        Pages = new PdfPageCollection(this);
    }

    public PdfConformanceLevel Conformance { get; }
    public ZugferdConformanceLevel ZugferdConformanceLevel { get; set; }
    public ZugferdVersion ZugferdVersion { get; set; }
    public PdfDocumentInformation DocumentInformation { get; } = new();
    public PdfPageSettings PageSettings { get; } = new();
    public PdfPageCollection Pages { get; }
    public PdfAttachmentCollection Attachments { get; } = new();

    public void Save(Stream stream)
    {
        Pages.CloseGraphics();
        if (DocumentInformation.Title is { } title) Inner.Info.Title = title;
        if (DocumentInformation.Author is { } author) Inner.Info.Author = author;
        if (DocumentInformation.Creator is { } creator) Inner.Info.Creator = creator;
        Attachments.EmbedInto(Inner);
        Inner.Save(stream, false);
    }

    public void Dispose() => Inner.Dispose();
}
