using System;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Printing;

/// <summary>
/// Eine Dokumentvorlage der Vorlagenbibliothek (Tabelle DokumentVorlagen).
/// </summary>
public class DokumentVorlage
{
    public Guid Id { get; set; }

    /// <summary>
    /// Name is limited to 450 characters, whether as a column length or as a validation limit.
    /// </summary>
    [MaxLength(450)]
    public string Name { get; set; } = string.Empty;

    public string? Beschreibung { get; set; }

    /// <summary>Pfad zur Vorlagendatei, möglichst relativ zum Vorlagenordner.</summary>
    [MaxLength(1000)]
    public string Pfad { get; set; } = string.Empty;

    public VorlagenFormat Format { get; set; }

    public DocumentKind Typ { get; set; }

    /// <summary>Steuerblock, für den die Vorlage gilt; null = alle.</summary>
    public TaxRegime? RegimeScope { get; set; }

    /// <summary>
    /// This only stores the validity flag; the shown code does not set it from VorlagenPruefer.
    /// </summary>
    public bool IstGueltig { get; set; }

    public bool IstWerkseinstellung { get; set; }

    public DateTime ErstelltAm { get; set; }

    public DateTime GeaendertAm { get; set; }
}
