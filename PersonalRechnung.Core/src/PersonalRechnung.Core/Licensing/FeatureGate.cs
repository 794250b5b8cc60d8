/*
 * Contract for checking whether a licensed feature is enabled.
 */
namespace PersonalRechnung.Core.Licensing;

public interface IFeatureGate
{
    LicenseStatus CurrentStatus { get; }
    bool IsEnabled(FeatureId feature);
    Task RefreshAsync(CancellationToken ct = default);
}
