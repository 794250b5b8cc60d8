/*
 * Stores the light/dark/system theme choice as JSON in the app data folder and applies it to the
 * running Avalonia application. Load and Save swallow every exception, so a missing, unreadable or
 * invalid file yields System, and a failed write leaves nothing persisted. Apply maps the choice
 * to the application's requested theme variant.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Styling;

namespace PersonalRechnung.Services;

/// <summary>
/// Liest und persistiert die bevorzugte Anwendungs-Thema-Einstellung (Hell/Dunkel/System).
/// </summary>
public sealed class ThemeSettingsService
{
    public const string ConfigFileName = "ui-theme.json";
    private readonly string _configPath;

    public ThemeSettingsService()
    {
        _configPath = Path.Combine(AppStoragePaths.GetDataFolder(), ConfigFileName);
    }

    public ThemePreference Load()
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                return ThemePreference.System;
            }

            var json = File.ReadAllText(_configPath);
            var data = JsonSerializer.Deserialize<ThemeSettingsData>(json);
            // A file containing just null deserializes to null and also falls back to System.
            return data?.Preference ?? ThemePreference.System;
        }
        catch
        {
            return ThemePreference.System;
        }
    }

    public void Save(ThemePreference preference)
    {
        try
        {
            var data = new ThemeSettingsData { Preference = preference };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole file on each save.
            File.WriteAllText(_configPath, json);
        }
        catch
        {
            // Persistierung optional — UI-Einstellung bleibt im Speicher zur Laufzeit.
        }
    }

    public static void Apply(ThemePreference preference)
    {
        // With no current application, for example before startup, this is a no-op.
        if (Application.Current is not { } app)
        {
            return;
        }

        // System, and any value other than Light or Dark, sets the requested variant to null.
        app.RequestedThemeVariant = preference switch
        {
            ThemePreference.Light => ThemeVariant.Light,
            ThemePreference.Dark => ThemeVariant.Dark,
            _ => null
        };
    }

    /// <summary>
    /// Wrapper so the file holds an object with a Preference property rather than a bare value.
    /// </summary>
    private sealed class ThemeSettingsData
    {
        public ThemePreference Preference { get; set; }
    }
}
