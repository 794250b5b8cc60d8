namespace PersonalRechnung.Services;

/// <summary>
/// Der konfigurierbare Ordner für Rechnungsvorlagen.
/// </summary>
public interface IVorlagenPfadService
{
    /// <summary>Standardordner im Datenverzeichnis.</summary>
    string StandardOrdner { get; }

    /// <summary>Gewählter Ordner, sonst der Standardordner (wird angelegt).</summary>
    string AktuellerOrdner { get; }

    /// <summary>Liest den gespeicherten Ordner neu ein.</summary>
    Task<string> LadeAsync(CancellationToken ct = default);

    /// <summary>Speichert den Ordner; <c>null</c> oder leer = zurück zum Standardordner.</summary>
    Task SetzeOrdnerAsync(string? pfad, CancellationToken ct = default);

    /// <summary>Löst einen relativen Vorlagenpfad gegen den aktuellen Ordner auf.</summary>
    string Aufloesen(string? pfad);
}
