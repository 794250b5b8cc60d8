namespace PersonalRechnung.Services.Features;

/// <summary>Module, deren Sichtbarkeit von der Edition abhaengt (siehe <see cref="AppModuleExtensions"/>).</summary>
public enum AppModule
{
    /// <summary>
    /// Visibility for each member is queried through IAppFeatureStateService.IsModuleVisible.
    /// </summary>
    Reports,
    Dunning,
    Payments,
    Accounts,
}
