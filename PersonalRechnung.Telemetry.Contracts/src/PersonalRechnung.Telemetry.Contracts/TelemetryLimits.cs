/*
 * Holds the size caps the validator applies to a batch. Callers can override single caps with init
 * or a with-expression; Default keeps 200, 24 and 32.
 */
namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>Maximale Ausdehnung eines Batches.</summary>
public sealed record TelemetryLimits
{
    public static TelemetryLimits Default { get; } = new();

    public int MaxEventsPerBatch { get; init; } = 200;

    public int MaxFieldsPerEvent { get; init; } = 24;

    public int MaxValueLength { get; init; } = 32;
}
