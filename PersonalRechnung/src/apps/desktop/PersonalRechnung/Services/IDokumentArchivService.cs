using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Anfrage zum Ablegen eines Dokumentartefakts (PDF, optional XML) mit Beleg-,
/// Kunden- und Vorlagenbezug.
/// </summary>
public sealed record DokumentArtefaktAnfrage(
    DocumentKind Typ,
    string Belegnummer,
    byte[] PdfInhalt,
    Guid? BelegId = null,
    Guid? KundeId = null,
    string? Kundenname = null,
    Guid? VorlageId = null,
    string? VorlagenName = null,
    string? ERechnungProfil = null,
    byte[]? XmlInhalt = null);

/// <summary>
/// Ergebnis der Ablage: Artefaktmetadaten, der PDF-Dateipfad und das Kennzeichen
/// <c>Dedupliziert</c>.
/// </summary>
public sealed record DokumentAblage(DokumentArtefakt Artefakt, string PdfPfad, bool Dedupliziert);
