/*
 * Returns version information synchronously as a single AppVersionInfo value.
 */
namespace PersonalRechnung.Services;

public interface IAppVersionService
{
    AppVersionInfo GetVersionInfo();
}
