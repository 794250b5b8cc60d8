/*
 * Embeds a CII XML file as an attachment of an existing PDF in memory and returns the saved bytes.
 * After the attachment is added, the names tree of the catalog is searched for the entry with the
 * fixed file name, and its file specification gets the fields that Factur-X readers look for. The
 * catalog's AF array is then made to point at that specification.
 */
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PersonalRechnung.Services;

/// <summary>
/// Bettet das E-Rechnungs-XML (ZUGFeRD/Factur-X, CII) als <c>factur-x.xml</c> in eine fertige PDF ein.
/// </summary>
public static class ZugferdPdfProcessor
{
    private const string XmlDateiname = "factur-x.xml";

    /// <summary>
    /// Liefert die PDF mit dem XML aus <paramref name="xmlPath"/> als eingebettete Datei
    /// (Beziehung <c>Alternative</c>, MIME <c>text/xml</c>, im Katalog unter <c>/AF</c>).
    /// </summary>
    public static byte[] Embed(string xmlPath, byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // The XML is read before the PDF is opened, so a missing XML file fails before any PDF
        // work.
        var xml = File.ReadAllBytes(xmlPath);

        using var eingabe = new MemoryStream(pdf);
        using var dokument = PdfReader.Open(eingabe, PdfDocumentOpenMode.Modify);
        using (var daten = new MemoryStream(xml))
        {
            dokument.AddEmbeddedFile(XmlDateiname, daten);
        }

        var katalog = dokument.Internals.Catalog;
        // Any missing level of the names tree leaves namen null, and the loop below then does not
        // run.
        var namen = katalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
        // The Names array alternates key and file specification, for example [name0, spec0, name1,
        // spec1], hence the step of 2; the i + 1 bound skips a trailing key without a partner.
        for (var i = 0; namen is not null && i + 1 < namen.Elements.Count; i += 2)
        {
            // Entries with another name, a non-string key or no dictionary as partner are passed
            // over.
            if (namen.Elements[i] is not PdfString schluessel || schluessel.Value != XmlDateiname
                || namen.Elements.GetDictionary(i + 1) is not { } spezifikation)
            {
                continue;
            }

            spezifikation.Elements.SetString("/UF", XmlDateiname);
            spezifikation.Elements.SetString("/Desc", "Rechnung (EN16931, Factur-X)");
            spezifikation.Elements.SetName("/AFRelationship", "/Alternative");
            // The subtype is only set when the embedded-file stream dictionary is reachable under
            // /EF and /F.
            spezifikation.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F")?.Elements.SetName("/Subtype", "/text/xml");
            var af = new PdfArray(dokument);
            // The indirect reference is used when the specification has one, so /AF and the names
            // tree share the same object.
            af.Elements.Add(spezifikation.Reference ?? (PdfItem)spezifikation);
            // /AF is replaced on each match, so if the name occurs twice the last entry wins.
            katalog.Elements["/AF"] = af;
        }

        using var ausgabe = new MemoryStream();
        dokument.Save(ausgabe);
        return ausgabe.ToArray();
    }
}
