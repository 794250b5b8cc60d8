/*
 * Entity row for one archived generated document. It holds the document kind and number, optional
 * links to the source record, customer and template, the file name and archive-relative path, and
 * an optional XML path, hash, size and export paths.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Printing;

/// <summary>
/// Ein archiviertes, erzeugtes Dokument (Tabelle DokumentArtefakte).
/// </summary>
public class DokumentArtefakt
{
    public Guid Id { get; set; }

    public DocumentKind Typ { get; set; }

    [MaxLength(450)]
    public string Belegnummer { get; set; } = string.Empty;

    public Guid? BelegId { get; set; }

    public Guid? KundeId { get; set; }

    [MaxLength(450)]
    public string? Kundenname { get; set; }

    public DateTime ErstelltAm { get; set; }

    public Guid? VorlageId { get; set; }

    [MaxLength(450)]
    public string? VorlagenName { get; set; }

    [MaxLength(200)]
    public string? ERechnungProfil { get; set; }

    [MaxLength(450)]
    public string Dateiname { get; set; } = string.Empty;

    /// <summary>Pfad der Datei relativ zum Archivordner.</summary>
    [MaxLength(1000)]
    public string RelativerPfad { get; set; } = string.Empty;

    [MaxLength(1000)]
    public string? XmlRelativerPfad { get; set; }

    /// <summary>
    /// Up to 64 characters, the length of a hex-encoded SHA-256 digest.
    /// </summary>
    [MaxLength(64)]
    public string? Sha256 { get; set; }

    public long ByteGroesse { get; set; }

    [MaxLength(4000)]
    public string? ExportPfade { get; set; }
}
