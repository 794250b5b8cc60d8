/*
 * Implements IPdfExportService by building a new layout object for each request and rendering it
 * synchronously, so each method returns an already completed task that holds the finished PDF
 * bytes. The optional brand and free-note providers are invoked again on every call, so each
 * document uses their current values.
 */
using PersonalRechnung.Core.Models;
using PersonalRechnungAvalonia.Models;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Syncfusion-PDF-Exportservice für Rechnungen, Mahnungen und Berichte.
/// </summary>
public sealed class PdfLayoutExportService : IPdfExportService
{
    /// <summary>
    /// Invoked at each export, so the values are read at that time; either delegate may be null.
    /// </summary>
    private readonly Func<string?>? _freiVermerkText;
    private readonly Func<string?>? _marke;

    public PdfLayoutExportService(Func<string?>? freiVermerkText = null, Func<string?>? marke = null)
    {
        _freiVermerkText = freiVermerkText;
        _marke = marke;
    }

    public Task<byte[]> GenerateRechnungPdfAsync(Rechnung rechnung, EigeneDaten eigene, bool zeigeFreiVermerk = false)
        => Task.FromResult(new InvoiceLayout(eigene.IstKleinunternehmer, ErmittleMarke()).Render(rechnung, eigene, zeigeFreiVermerk, null, "factur-x.xml", ErmittleFreiVermerkText()));

    /// <summary>
    /// Same as the method above, but the EN 16931 XML is passed to the invoice layout together with
    /// the attachment name factur-x.xml; the method above passes null in its place.
    /// </summary>
    public Task<byte[]> GenerateRechnungMitERechnungPdfAsync(Rechnung rechnung, EigeneDaten eigene, byte[] en16931Xml, bool zeigeFreiVermerk = false)
        => Task.FromResult(new InvoiceLayout(eigene.IstKleinunternehmer, ErmittleMarke()).Render(rechnung, eigene, zeigeFreiVermerk, en16931Xml, "factur-x.xml", ErmittleFreiVermerkText()));

    private string? ErmittleFreiVermerkText()
    {
        var f = _freiVermerkText?.Invoke();
        // Blank results become null and other results are trimmed, so the layouts receive either
        // null or a non-empty value.
        return string.IsNullOrWhiteSpace(f) ? null : f.Trim();
    }

    private string? ErmittleMarke()
    {
        var m = _marke?.Invoke();
        return string.IsNullOrWhiteSpace(m) ? null : m.Trim();
    }

    public Task<byte[]> GenerateMahnungPdfAsync(MahnungPdfPayload payload)
        => Task.FromResult(new MahnungLayout(ErmittleMarke()).Render(payload));

    public Task<byte[]> GenerateReportsPdfAsync(BerichtPdfPayload payload)
        => Task.FromResult(new ReportsLayout(ErmittleMarke()).Render(payload));
}
