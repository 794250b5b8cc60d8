/*
 * Defines the JSON container that DatenSicherungService writes and reads. It holds a format marker
 * and version that LeseAsync checks, creation metadata, and one list per table. Datensaetze is the
 * sum of the thirteen list sizes; it is not serialised and is returned as the import's record
 * count.
 */
using PersonalRechnung.Core.Models;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services.Sicherung;

/// <summary>
/// Dokumentformat einer geräteübergreifenden Datensicherung. Die Datei enthält alle
/// fachlichen Datensätze der Anwendung.
/// </summary>
public sealed class SicherungsDokument
{
    /// <summary>
    /// Compared ordinally against Format when reading; only this exact string is accepted.
    /// </summary>
    public const string FormatKennung = "BeldaNix.Sicherung";

    /// <summary>Aktuelle Formatversion. Andere Versionen werden beim Lesen abgewiesen.</summary>
    public const int AktuelleFormatVersion = 1;

    /// <summary>
    /// JsonRequired makes deserialisation fail when the property is missing, even though the
    /// initialiser supplies a default; LeseAsync turns that failure into InvalidDataException.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string Format { get; set; } = FormatKennung;
    [System.Text.Json.Serialization.JsonRequired]
    public int FormatVersion { get; set; } = AktuelleFormatVersion;

    /// <summary>Versionskennung der erstellenden Anwendung (Informationszweck).</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Set by ExportiereAsync to the current UTC time.
    /// </summary>
    public DateTimeOffset ErstelltUtc { get; set; }

    /// <summary>
    /// The lists start empty, so a list absent from the file deserialises as empty and its table is
    /// skipped when refilling.
    /// </summary>
    public List<Kunde> Kunden { get; set; } = [];
    public List<Rechnung> Rechnungen { get; set; } = [];
    public List<Position> Positionen { get; set; } = [];
    public List<Artikel> Artikel { get; set; } = [];
    public List<Kontakt> Kontakte { get; set; } = [];
    public List<Konto> Konten { get; set; } = [];
    public List<Zahlung> Zahlungen { get; set; } = [];
    public List<Mahnung> Mahnungen { get; set; } = [];
    public List<ZahlungsZuordnung> ZahlungsZuordnungen { get; set; } = [];
    public List<RechnungsNummer> RechnungsNummern { get; set; } = [];
    public List<NummernReservierung> NummernReservierungen { get; set; } = [];
    public List<DokumentVorlage> DokumentVorlagen { get; set; } = [];
    public List<DokumentArtefakt> DokumentArtefakte { get; set; } = [];

    /// <summary>Gesamtanzahl aller gesicherten fachlichen Datensätze.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Datensaetze =>
        Kunden.Count + Rechnungen.Count + Positionen.Count + Artikel.Count + Kontakte.Count +
        Konten.Count + Zahlungen.Count + Mahnungen.Count + ZahlungsZuordnungen.Count +
        RechnungsNummern.Count + NummernReservierungen.Count + DokumentVorlagen.Count +
        DokumentArtefakte.Count;
}
