namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>
/// Ein vor Ort ausgelöstes Problemfeedback (AT-10).
/// </summary>
public sealed class FeedbackSubmission
{
    /// <summary>Pseudonyme Installations-Id.</summary>
    public string InstallationId { get; init; } = string.Empty;

    /// <summary>Bekannte Kategorie aus dem Katalog.</summary>
    public string CategoryId { get; init; } = string.Empty;

    /// <summary>
    /// Freitext des Testers. Ist streng begrenzt.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// Bereits rein strukturierter Kontext (z. B. aktueller Bildschirm als Id).
    /// Werte, die für die Telemetrie gesperrt sind, werden hier abgelehnt.
    /// </summary>
    public Dictionary<string, string> Context { get; init; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Ob ein lokaler Screenshot am Fehler hängt. Der Screenshot selbst ist kein
    /// Vertragsteil.
    /// </summary>
    public bool HasScreenshot { get; init; }
}
