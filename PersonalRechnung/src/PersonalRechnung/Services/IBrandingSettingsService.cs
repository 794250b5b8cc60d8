/*
 * Asynchronously loads BrandingSettings, cancellable through the optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

public interface IBrandingSettingsService
{
    Task<BrandingSettings> LoadAsync(CancellationToken ct = default);
}
