/*
 * Loads the branding settings from the JSON file in the data folder. A missing file, an unreadable
 * file, invalid JSON and a file holding only the JSON literal null all give empty settings, so
 * this load never ends in an exception.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

/// <summary>
/// Liest die Markenangaben aus <c>branding.json</c> im Datenordner. Fehlt die Datei oder ist sie
/// unlesbar, gelten die Vorgaben.
/// </summary>
public sealed class BrandingSettingsService : IBrandingSettingsService
{
    public const string ConfigFileName = "branding.json";

    /// <summary>
    /// Fixed once in the constructor; a later change of the data folder is not picked up.
    /// </summary>
    private readonly string _configPath;

    public BrandingSettingsService()
    {
        _configPath = Path.Combine(AppStoragePaths.GetDataFolder(), ConfigFileName);
    }

    public async Task<BrandingSettings> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                return new BrandingSettings();
            }

            await using var stream = File.OpenRead(_configPath);
            var settings = await JsonSerializer.DeserializeAsync<BrandingSettings>(stream, cancellationToken: ct).ConfigureAwait(false);
            return settings ?? new BrandingSettings();
        }
        catch
        {
            return new BrandingSettings();
        }
    }
}
