/*
 * Answers feature checks from the license service's status. A feature is enabled only when the
 * license is valid and its feature list contains the id, compared case-insensitively.
 */
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Licensing;

public sealed class FeatureGate : IFeatureGate
{
    private readonly ILicenseService _licenseService;

    public FeatureGate(ILicenseService licenseService)
    {
        _licenseService = licenseService;
    }

    public LicenseStatus CurrentStatus => _licenseService.CurrentStatus;

    public bool IsEnabled(FeatureId feature)
    {
        var status = _licenseService.CurrentStatus;
        // A status that is invalid and has no document triggers a blocking load. LicenseService
        // returns its cached status once it has loaded, so later calls do not read the store
        // again.
        if (!status.IsValid && status.Document is null)
        {
            // Initial load can occur on first use.
            status = _licenseService.GetStatusAsync().GetAwaiter().GetResult();
        }

        var features = status.Document?.Features;
        return status.IsValid
               && features is not null
               && !string.IsNullOrWhiteSpace(feature.Value)
               && features.Any(x => string.Equals(x, feature.Value, StringComparison.OrdinalIgnoreCase));
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        _ = await _licenseService.GetStatusAsync(ct);
    }
}
