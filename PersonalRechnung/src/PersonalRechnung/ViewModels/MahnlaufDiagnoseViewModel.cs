/*
 * Shows run telemetry in the UI. The constructor keeps the telemetry service and loads values at
 * once. The Refresh command copies a new snapshot into observable properties so that bound views
 * update. Timestamps become fixed-format strings, and all other values are copied unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

public partial class MahnlaufDiagnoseViewModel : ViewModelBase
{
    private readonly MahnlaufTelemetryService _telemetry;

    [ObservableProperty]
    private long runsTotal;

    [ObservableProperty]
    private long successTotal;

    [ObservableProperty]
    private long failuresTotal;

    [ObservableProperty]
    private long createdMahnungenTotal;

    [ObservableProperty]
    private string? lastRunStartedAt;

    [ObservableProperty]
    private string? lastRunFinishedAt;

    [ObservableProperty]
    private long lastDurationMs;

    [ObservableProperty]
    private int lastCreatedCount;

    /// <summary>
    /// This default only holds until the constructor's Refresh call replaces it with
    /// snapshot.LastStatus.
    /// </summary>
    [ObservableProperty]
    private string lastStatus = AppText.Get("Mahnlauf_Status_NeverRun");

    [ObservableProperty]
    private string? lastError;

    public MahnlaufDiagnoseViewModel(MahnlaufTelemetryService telemetry)
    {
        _telemetry = telemetry;
        // Loading here lets the view show values before anyone runs the command.
        Refresh();
    }

    /// <summary>
    /// RelayCommand generates a RefreshCommand property that views can bind to.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        MahnlaufTelemetrySnapshot snapshot = _telemetry.Snapshot();

        RunsTotal = snapshot.RunsTotal;
        SuccessTotal = snapshot.SuccessTotal;
        FailuresTotal = snapshot.FailuresTotal;
        CreatedMahnungenTotal = snapshot.CreatedMahnungenTotal;
        // A null timestamp stays null. Otherwise the format adds the UTC offset, such as +02:00.
        LastRunStartedAt = snapshot.LastRunStartedAt?.ToString("yyyy-MM-dd HH:mm:ss zzz");
        LastRunFinishedAt = snapshot.LastRunFinishedAt?.ToString("yyyy-MM-dd HH:mm:ss zzz");
        LastDurationMs = snapshot.LastDurationMs;
        LastCreatedCount = snapshot.LastCreatedCount;
        LastStatus = snapshot.LastStatus;
        LastError = snapshot.LastError;
    }
}
