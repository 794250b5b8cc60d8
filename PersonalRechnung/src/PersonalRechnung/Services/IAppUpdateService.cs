/*
 * Two update steps, checking and then downloading and applying, each returning an AppUpdateStatus.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

public interface IAppUpdateService
{
    Task<AppUpdateStatus> CheckForUpdatesAsync(CancellationToken ct = default);
    Task<AppUpdateStatus> DownloadAndApplyAsync(CancellationToken ct = default);
}
