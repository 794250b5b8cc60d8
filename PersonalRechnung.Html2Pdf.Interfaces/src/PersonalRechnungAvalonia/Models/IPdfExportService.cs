/*
 * Defines the data objects and contracts for producing PDFs of invoices, dunning letters and
 * reports. Callers fill the init-only payload classes and pass them to an IPdfExportService, whose
 * methods each return the finished PDF as a byte array. PdfExportServiceProvider holds one shared
 * service instance in a settable static property. IPdfRenderer separately turns a given HTML
 * string into PDF bytes.
 */
namespace PersonalRechnungAvalonia.Models;

/// <summary>
/// Payload für die PDF-Mahnung.
/// </summary>
public sealed class MahnungPdfPayload
{
    public string Rechnungsnummer { get; init; } = string.Empty;
    public DateOnly Rechnungsdatum { get; init; }
    public DateOnly Faelligkeitsdatum { get; init; }
    public DateOnly Mahnungsdatum { get; init; }
    public PersonalRechnung.Core.Models.Mahnstufe Mahnstufe { get; init; }
    public decimal OffenerBetrag { get; init; }
    public decimal Mahngebuehr { get; init; }
    public decimal VerzugszinsProzent { get; init; }
    public decimal VerzugszinsBetrag { get; init; }
    public decimal Gesamtforderung { get; init; }
    public string? Mahntext { get; init; }
    public string KundeName { get; init; } = string.Empty;
    public string KundeAdresseZeile1 { get; init; } = string.Empty;
    public string KundeAdresseZeile2 { get; init; } = string.Empty;
    public string KundeAdresseZeile3 { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Druck" when the initializer does not set a shipping method.
    /// </summary>
    public string Versandart { get; init; } = "Druck";
    /// <summary>
    /// Defaults to a fresh instance, so the property is not null unless an initializer assigns null
    /// explicitly.
    /// </summary>
    public PersonalRechnung.Core.Models.EigeneDaten EigeneDaten { get; init; } = new();
    /// <summary>
    /// Name des Templates, z. B. <c>Mahnung.cshtml</c>.
    /// </summary>
    public string TemplateName { get; init; } = "Mahnung.cshtml";
}

/// <summary>
/// Berichts-Payload für die Reports-PDF-Generierung.
/// </summary>
public sealed class BerichtPdfPayload
{
    public DateTimeOffset ExportedAt { get; init; }
    public bool IsKleinunternehmerModus { get; init; }
    public decimal OffenePostenGesamt { get; init; }
    /// <summary>
    /// All three lists default to empty arrays, so a report payload built without rows can be
    /// enumerated without null checks.
    /// </summary>
    public IReadOnlyList<BerichtUeberfaelligeRechnungRow> UeberfaelligeRechnungen { get; init; } = Array.Empty<BerichtUeberfaelligeRechnungRow>();
    public IReadOnlyList<BerichtUmsatzMonatRow> UmsatzProMonat { get; init; } = Array.Empty<BerichtUmsatzMonatRow>();
    public IReadOnlyList<BerichtZahlungseingangKontoRow> ZahlungseingaengeProKonto { get; init; } = Array.Empty<BerichtZahlungseingangKontoRow>();
}

public sealed class BerichtUeberfaelligeRechnungRow
{
    public string Rechnungsnummer { get; init; } = string.Empty;
    public string Kunde { get; init; } = string.Empty;
    public DateOnly Faelligkeit { get; init; }
    public int TageUeberfaellig { get; init; }
    public decimal Offen { get; init; }
}

public sealed class BerichtUmsatzMonatRow
{
    public int Jahr { get; init; }
    public int Monat { get; init; }
    public decimal Umsatz { get; init; }
}

public sealed class BerichtZahlungseingangKontoRow
{
    public string Konto { get; init; } = string.Empty;
    public string KontoTyp { get; init; } = string.Empty;
    public decimal Zahlungseingaenge { get; init; }
    public decimal Kontostand { get; init; }
}

public static class PdfExportServiceProvider
{
    /// <summary>
    /// Null until some code assigns it, and it can be replaced at any time, so readers must check
    /// for null on each use.
    /// </summary>
    public static IPdfExportService? Current { get; set; }
}

public interface IPdfExportService
{
    /// <summary>
    /// zeigeFreiVermerk is optional and defaults to false, so callers that omit it get false.
    /// </summary>
    Task<byte[]> GenerateRechnungPdfAsync(PersonalRechnung.Core.Models.Rechnung rechnung, PersonalRechnung.Core.Models.EigeneDaten eigene, bool zeigeFreiVermerk = false);
    Task<byte[]> GenerateReportsPdfAsync(BerichtPdfPayload payload);
    /// <summary>
    /// Mahnungs-PDF mit dem Template aus <see cref="MahnungPdfPayload.TemplateName"/>.
    /// </summary>
    Task<byte[]> GenerateMahnungPdfAsync(MahnungPdfPayload payload);
}

public interface IPdfRenderer
{
    /// <summary>
    /// Takes one complete HTML string and asynchronously yields the rendered PDF as bytes.
    /// </summary>
    Task<byte[]> RenderPdfAsync(string html);
}
