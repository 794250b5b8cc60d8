using System.Reflection;

namespace PersonalRechnung.Services;

/// <summary>Versionsangaben der Anwendung.</summary>
public sealed record AppVersionInfo(string AppVersion, string AssemblyVersion, string FileVersion);

/// <summary>
/// Liest die Versionen aus dem Programm-Assembly (Version aus der Projektdatei).
/// </summary>
public sealed class AppVersionService : IAppVersionService
{
    /// <summary>
    /// Every returned field is non-null: a missing version falls back to an empty string or to the
    /// assembly version.
    /// </summary>
    public AppVersionInfo GetVersionInfo()
    {
        var assembly = typeof(AppVersionService).Assembly;
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? string.Empty;
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assemblyVersion;

        // Die InformationalVersion kann einen Build-Anhang tragen ("1.0.0+abc123"): nur die Version davor.
        var appVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];

        // A missing or blank informational version falls back to the assembly version.
        return new AppVersionInfo(
            string.IsNullOrWhiteSpace(appVersion) ? assemblyVersion : appVersion,
            assemblyVersion,
            fileVersion);
    }
}
