namespace PersonalRechnung.Services.Sicherung;

/// <summary>
/// Datensicherung: alle fachlichen Daten in eine JSON-Datei exportieren und daraus
/// wiederherstellen (vorher wird eine Sicherungskopie der Datenbank angelegt).
/// </summary>
public interface IDatenSicherungService
{
    Task<SicherungsDokument> ExportiereAsync(string zielPfad, CancellationToken ct = default);

    /// <summary>
    /// Replaces all existing data with the file's content. Files of another format or version are
    /// rejected.
    /// </summary>
    Task<DatenSicherungErgebnis> ImportiereAsync(string quellPfad, CancellationToken ct = default);
}
