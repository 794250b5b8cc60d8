using System.IO;

namespace PersonalRechnung.Services;

/// <summary>
/// Liefert userspezifische Datenpfade für Programmdaten (SQLite, Protokolle).
/// Standard: <c>%LocalAppData%\PersonalRechnung</c>. Optional overridable via
/// <c>PERSONALRECHNUNG_DATA_DIR</c>.
/// </summary>
public static class AppStoragePaths
{
    /// <summary>Ordnername unter <c>%LocalAppData%</c>.</summary>
    public const string DataFolderName = "PersonalRechnung";

    /// <summary>Umgebungsvariable für den SQLite-Override auf einen eigenen Ordner.</summary>
    public const string DataDirectoryEnvVar = "PERSONALRECHNUNG_DATA_DIR";

    /// <summary>
    /// Callers such as the crash log and the update config rely on the folder existing when this
    /// returns.
    /// </summary>
    public static string GetDataFolder()
    {
        // Override über Umgebungsvariable
        var overridePath = Environment.GetEnvironmentVariable(DataDirectoryEnvVar);
        // A whitespace-only value counts as unset and falls back to LocalAppData.
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // Creating an existing folder does nothing. An invalid or inaccessible override path
            // throws here.
            Directory.CreateDirectory(overridePath!);
            return overridePath!;
        }

        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DataFolderName);
        Directory.CreateDirectory(basePath);
        return basePath;
    }
}
