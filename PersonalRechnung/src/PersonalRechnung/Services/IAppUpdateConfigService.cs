/*
 * Asynchronously loads the update configuration, cancellable through the optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

public interface IAppUpdateConfigService
{
    Task<AppUpdateConfig> LoadAsync(CancellationToken ct = default);
}
