namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>
/// Eine Sendung im breiten Standardpaket: pseudonyme Installations- und
/// Sitzungskennung, Vertragsversion, Katalogversion und eine Liste streng
/// begrenzter Ereignisse.
/// </summary>
public sealed class TelemetryEnvelope
{
    /// <summary>Vertragsversion dieser Sendung.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>Katalogversion, gegen die der Sender validiert hat.</summary>
    public string CatalogVersion { get; init; } = string.Empty;

    /// <summary>Pseudonyme Installations-Id.</summary>
    public string InstallationId { get; init; } = string.Empty;

    /// <summary>
    /// Pseudonyme Sitzungskennung.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Bewusst vergebene Pilotkennung. Optional.
    /// </summary>
    public string? TesterId { get; init; }

    /// <summary>
    /// Defaults to an empty list so Events is not null unless an initializer sets it to null.
    /// </summary>
    public List<TelemetryEvent> Events { get; init; } = new();
}

/// <summary>
/// Ein einzelnes Ereignis: Zeitstempel, Name und katalogkonforme Felder.
/// </summary>
public sealed class TelemetryEvent
{
    /// <summary>
    /// Zeitpunkt des Ereignisses in UTC.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; init; }

    /// <summary>
    /// Find returns null for an empty name, so the default value never matches a catalog event.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Feldname &#8594; Wert. Nur katalogzulässige Schlüssel.</summary>
    public Dictionary<string, string> Fields { get; init; } =
        new(StringComparer.Ordinal);
}
