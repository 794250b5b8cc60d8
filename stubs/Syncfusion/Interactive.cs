// Stand-in for Syncfusion (not served by NuGet here): file attachments, written as embedded files by PDFsharp.
using Sharp = PdfSharp.Pdf;

namespace Syncfusion.Pdf.Interactive;

public enum PdfAttachmentRelationship { Source, Data, Alternative, Supplement, Unspecified }

public sealed class PdfAttachment(string fileName, byte[] data)
{
    public PdfAttachment(string fileName, Stream stream) : this(fileName, ReadAll(stream)) { }

    public string FileName { get; } = fileName;
    public byte[] Data { get; } = data;
    public string? MimeType { get; set; }
    public string? Description { get; set; }
    public PdfAttachmentRelationship Relationship { get; set; } = PdfAttachmentRelationship.Unspecified;

    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

public sealed class PdfAttachmentCollection : List<PdfAttachment>
{
    /// <summary>Adds each attachment to the EmbeddedFiles name tree, with /AFRelationship, /Desc, MIME subtype and a catalog /AF entry.</summary>
    internal void EmbedInto(Sharp.PdfDocument document)
    {
        if (Count == 0)
        {
            return;
        }

        var catalog = document.Internals.Catalog;
        var af = new Sharp.PdfArray(document);
        foreach (var attachment in this)
        {
            using (var data = new MemoryStream(attachment.Data))
            {
                document.AddEmbeddedFile(attachment.FileName, data);
            }

            var spec = FindFileSpec(catalog, attachment.FileName);
            if (spec is null)
            {
                continue;
            }

            spec.Elements.SetString("/UF", attachment.FileName);
            spec.Elements.SetName("/AFRelationship", "/" + attachment.Relationship);
            if (!string.IsNullOrEmpty(attachment.Description))
            {
                spec.Elements.SetString("/Desc", attachment.Description);
            }
            if (!string.IsNullOrEmpty(attachment.MimeType)
                && spec.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F") is { } stream)
            {
                stream.Elements.SetName("/Subtype", "/" + attachment.MimeType);
            }
            af.Elements.Add(spec.Reference ?? (Sharp.PdfItem)spec);
        }

        catalog.Elements["/AF"] = af;
    }

    private static Sharp.PdfDictionary? FindFileSpec(Sharp.PdfDictionary catalog, string name)
    {
        var names = catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
        if (names is null)
        {
            return null;
        }

        for (var i = 0; i + 1 < names.Elements.Count; i += 2)
        {
            if (names.Elements[i] is Sharp.PdfString key && key.Value == name)
            {
                return names.Elements.GetDictionary(i + 1);
            }
        }
        return null;
    }
}
