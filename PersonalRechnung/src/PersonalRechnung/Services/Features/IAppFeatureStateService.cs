/*
 * Contract for the current edition, whether it may change, and edition-dependent module
 * visibility.
 */
namespace PersonalRechnung.Services.Features;

public interface IAppFeatureStateService
{
    AppEdition Edition { get; }

    bool CanChangeEdition { get; }

    bool IsModuleVisible(AppModule module);

    void SetEdition(AppEdition edition);

    void NotifyStateChanged();

    event EventHandler? Changed;
}
