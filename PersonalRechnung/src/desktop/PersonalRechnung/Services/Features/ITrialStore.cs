namespace PersonalRechnung.Services.Features;

/// <summary>
/// Persistenz des Trial-Zustands fuer <see cref="TrialEntitlementService"/>.
/// </summary>
public interface ITrialStore
{
    /// <summary>Gespeicherter Zustand; null = noch kein Trial gestartet.</summary>
    TrialState? Load();

    /// <summary>
    /// Persists the given state so that later Load calls return it instead of null.
    /// </summary>
    void Save(TrialState state);
}
