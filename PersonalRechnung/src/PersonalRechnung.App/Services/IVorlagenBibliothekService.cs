using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Datenbankgestützte Bibliothek der einsetzbaren Vorlagen.
/// </summary>
public interface IVorlagenBibliothekService
{
    /// <summary>
    /// Returns the whole library. GetEinsetzbareAsync is the variant filtered by type and regime.
    /// </summary>
    Task<IReadOnlyList<DokumentVorlage>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Gültige Vorlagen des Typs, die zum Regime passen.</summary>
    Task<IReadOnlyList<DokumentVorlage>> GetEinsetzbareAsync(DocumentKind typ, TaxRegime? regime = null,
                                                             CancellationToken ct = default);

    /// <summary>Gewählte Vorlage (Auswahl, dann Standard, dann Werkseinstellung); <c>null</c> ohne Kandidaten.</summary>
    Task<DokumentVorlage?> GetAusgewaehlteAsync(DocumentKind typ, TaxRegime? regime = null,
                                                CancellationToken ct = default);

    /// <summary>
    /// Stores the choice that GetAusgewaehlteAsync checks first, before the default and the factory
    /// template.
    /// </summary>
    Task SetzeAuswahlAsync(DocumentKind typ, Guid vorlageId, TaxRegime? regime = null, CancellationToken ct = default);

    /// <summary>Inhalt der Vorlagendatei, bei Werkseinstellungen notfalls aus dem Paket.</summary>
    Task<VorlagenInhalt> LadeInhaltAsync(Guid vorlageId, CancellationToken ct = default);

    /// <summary>Kopiert die Datei in den Vorlagenordner, prüft sie und trägt sie ein.</summary>
    Task<DokumentVorlage> RegistriereAsync(string quellPfad, string name, DocumentKind typ, TaxRegime? regime = null,
                                           string? beschreibung = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a VorlagenPruefung, the same result type as PruefeUndAktualisiereAsync.
    /// </summary>
    Task<VorlagenPruefung> RepariereAsync(Guid vorlageId, string quellPfad, TaxRegime? regime = null,
                                          CancellationToken ct = default);

    Task<VorlagenPruefung> PruefeUndAktualisiereAsync(Guid vorlageId, TaxRegime? regime = null,
                                                      CancellationToken ct = default);

    /// <summary>
    /// zielPfad is the file to write. The template stays registered.
    /// </summary>
    Task ExportiereAsync(Guid vorlageId, string zielPfad, CancellationToken ct = default);

    /// <summary>Legt fehlende Werkseinstellungen an; liefert die Zahl der neuen Einträge.</summary>
    Task<int> SynchronisiereWerkseinstellungenAsync(CancellationToken ct = default);

    Task LoescheAsync(Guid vorlageId, CancellationToken ct = default);
}
