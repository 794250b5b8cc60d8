/*
 * Registers the Syncfusion license key once per process, under a lock so that concurrent callers
 * cannot register twice. Resolve checks the environment variable first, then the license files in
 * the application directory in a fixed order, then an assembly metadata attribute; the first
 * non-blank value wins. Registration is remembered only after RegisterLicense succeeds. If no key
 * is found or registration throws, the flag stays unset and the next call searches again.
 */
using System.Reflection;
using Syncfusion.Licensing;
using IOPath = System.IO.Path;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Registriert den Syncfusion-Lizenzschlüssel genau einmal pro Prozess. Quellen, nach
/// absteigendem Vorrang: Umgebungsvariable <c>SYNCFUSION_LICENSE_KEY</c> →
/// <c>syncfusion-license.txt</c>/<c>.key</c>/<c>.config</c> neben der Anwendung →
/// <c>AssemblyMetadata</c>-Attribut <c>SyncfusionLicenseKey</c>.
/// </summary>
public static class SyncfusionLicense
{
    static readonly string[] LicenseFileNames = ["syncfusion-license.txt", "syncfusion-license.key", "syncfusion-license.config"];
    static readonly Lock Gate = new();
    /// <summary>
    /// Set only after a successful registration; together with _quelle it forms the cached result.
    /// </summary>
    static bool _registriert;
    static string? _quelle;

    /// <summary>Quelle des tatsächlich registrierten Schlüssels (für Diagnoseausgabe); null wenn nicht registriert.</summary>
    public static string? Quelle => _quelle;

    /// <summary>Registriert (falls noch nicht) und gibt an, ob eine Lizenz vorliegt.</summary>
    public static bool EnsureRegistered()
    {
        using var scope = Gate.EnterScope();
        if (_registriert)
        {
            // After a successful registration _quelle is always set, so this branch returns true.
            return _quelle is not null;
        }

        var (key, source) = Resolve();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        try
        {
            SyncfusionLicenseProvider.RegisterLicense(key);
            _quelle = source;
            _registriert = true;
            return true;
        }
        catch (Exception)
        {
            // Exceptions from registration are reported as false and leave the state unregistered,
            // so a later call retries.
            return false;
        }
    }

    static (string? Key, string? Source) Resolve()
    {
        var env = Environment.GetEnvironmentVariable("SYNCFUSION_LICENSE_KEY");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return (env.Trim(), "Umgebungsvariable SYNCFUSION_LICENSE_KEY");
        }

        foreach (var name in LicenseFileNames)
        {
            // Files are looked up only in the application's base directory, not in the working
            // directory.
            var datei = IOPath.Combine(AppContext.BaseDirectory, name);
            if (!File.Exists(datei))
            {
                continue;
            }

            var key = ReadFromFile(datei);
            // A file that exists but yields no key does not end the search; the next file is
            // tried.
            if (!string.IsNullOrWhiteSpace(key))
            {
                return (key, datei);
            }
        }

        var literal = ReadCompiledLiteral();
        if (!string.IsNullOrWhiteSpace(literal))
        {
            return (literal, "eingebauter Schluessel");
        }

        return (null, null);
    }

    static string? ReadFromFile(string pfad)
    {
        // Erste nicht leere, nicht auskommentierte Zeile, optional mit Präfix "SYNCFUSION_LICENSE_KEY="
        foreach (var zeile in File.ReadLines(pfad))
        {
            var z = zeile.Trim();
            if (z.Length == 0 || z.StartsWith('#'))
            {
                continue;
            }

            const string praefix = "SYNCFUSION_LICENSE_KEY=";
            // The prefix match ignores case. A line holding only the prefix yields an empty
            // string, which Resolve treats as no key.
            return z.StartsWith(praefix, StringComparison.OrdinalIgnoreCase) ? z[praefix.Length..].Trim() : z;
        }

        return null;
    }

    static string? ReadCompiledLiteral()
    {
        try
        {
            // Takes the first AssemblyMetadata attribute whose key matches case-insensitively; any
            // reflection error returns null.
            return typeof(SyncfusionLicense).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key.Equals("SyncfusionLicenseKey", StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
