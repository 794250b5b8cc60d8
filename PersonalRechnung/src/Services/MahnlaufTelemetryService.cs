/*
 * Counts reminder runs in memory and keeps details of the last run. Totals are updated with
 * Interlocked, and last-run fields are updated under _sync. Callers report RecordStarted, then
 * either RecordSuccess or RecordFailure. Snapshot copies all values into an immutable
 * MahnlaufTelemetrySnapshot for display.
 */
namespace PersonalRechnung.Services;

public sealed class MahnlaufTelemetryService
{
    private readonly object _sync = new();
    /// <summary>
    /// The starting text equals the snapshot's default status.
    /// </summary>
    private string _lastStatus = "Nie ausgeführt";

    private long _runs;
    private long _success;
    private long _failures;
    private long _createdTotal;
    private DateTimeOffset? _lastRunStartedAt;
    private DateTimeOffset? _lastRunFinishedAt;
    private long _lastDurationMs;
    private int _lastCreatedCount;
    private string? _lastError;

    public void RecordStarted(DateTimeOffset startedAt)
    {
        // This increment happens outside the lock, so a snapshot taken in between can show the new
        // run count with the old status.
        Interlocked.Increment(ref _runs);
        lock (_sync)
        {
            _lastRunStartedAt = startedAt;
            _lastStatus = "Läuft";
            // Error, count and duration are reset, but _lastRunFinishedAt keeps the previous run's
            // time. During a run, finished can therefore be earlier than started.
            _lastError = null;
            _lastCreatedCount = 0;
            _lastDurationMs = 0;
        }
    }

    public void RecordSuccess(DateTimeOffset finishedAt, long durationMs, int createdCount)
    {
        Interlocked.Increment(ref _success);
        // createdCount goes into the running total before the last-run fields change.
        Interlocked.Add(ref _createdTotal, createdCount);
        lock (_sync)
        {
            _lastRunFinishedAt = finishedAt;
            _lastDurationMs = durationMs;
            _lastCreatedCount = createdCount;
            _lastStatus = "Erfolgreich";
            _lastError = null;
        }
    }

    public void RecordFailure(DateTimeOffset finishedAt, long durationMs, string error)
    {
        // A failure leaves _lastCreatedCount at the 0 set by RecordStarted.
        Interlocked.Increment(ref _failures);
        lock (_sync)
        {
            _lastRunFinishedAt = finishedAt;
            _lastDurationMs = durationMs;
            _lastStatus = "Fehler";
            _lastError = error;
        }
    }

    public MahnlaufTelemetrySnapshot Snapshot()
    {
        lock (_sync)
        {
            // Totals are read with Interlocked.Read, while the last-run fields are protected by
            // the lock. Because the totals can change outside the lock, they may not line up
            // exactly with the status.
            return new MahnlaufTelemetrySnapshot
            {
                RunsTotal = Interlocked.Read(ref _runs),
                SuccessTotal = Interlocked.Read(ref _success),
                FailuresTotal = Interlocked.Read(ref _failures),
                CreatedMahnungenTotal = Interlocked.Read(ref _createdTotal),
                LastRunStartedAt = _lastRunStartedAt,
                LastRunFinishedAt = _lastRunFinishedAt,
                LastDurationMs = _lastDurationMs,
                LastCreatedCount = _lastCreatedCount,
                LastStatus = _lastStatus,
                LastError = _lastError
            };
        }
    }
}

/// <summary>
/// Init-only properties make each snapshot a fixed copy that is not affected by later recordings.
/// </summary>
public sealed class MahnlaufTelemetrySnapshot
{
    public long RunsTotal { get; init; }
    public long SuccessTotal { get; init; }
    public long FailuresTotal { get; init; }
    public long CreatedMahnungenTotal { get; init; }
    public DateTimeOffset? LastRunStartedAt { get; init; }
    public DateTimeOffset? LastRunFinishedAt { get; init; }
    public long LastDurationMs { get; init; }
    public int LastCreatedCount { get; init; }
    public string LastStatus { get; init; } = "Nie ausgeführt";
    public string? LastError { get; init; }
}
