/*
 * Starts the desktop app in a fixed order. A crash handler is installed first, then an optional
 * update source is read from a JSON config and exported as the VELOPACK_UPDATE_URL environment
 * variable. Velopack then processes the startup arguments, and finally Avalonia opens the classic
 * desktop lifetime. Any problem with the config ends the update setup silently, so startup
 * continues without an update URL.
 */
using System;
using System.IO;
using Avalonia;
using Velopack;
using PersonalRechnung.Services;
using System.Text.Json;

namespace PersonalRechnung.Desktop
{
    internal sealed class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            Absturzbericht.InstalliereGrundnetz();
            // The update URL is exported before VelopackApp runs, so it is already in the process
            // environment when Velopack starts.
            ConfigureVelopackStartup(args);
            VelopackApp.Build()
                .SetArgs(args)
                .Run();

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();

        /// <summary>
        /// Returns early, setting nothing, when there is no file, the JSON is invalid, the result
        /// is null or Enabled is false; source types without a case also set nothing.
        /// </summary>
        private static void ConfigureVelopackStartup(string[] args)
        {
            try
            {
                AppUpdateConfigService.EnsureConfigInDataFolder();
                var configPath = AppUpdateConfigService.GetConfigPath();
                if (!File.Exists(configPath))
                {
                    return;
                }

                var json = File.ReadAllText(configPath);
                AppUpdateConfig? config;
                try
                {
                    // Property names match regardless of case, and the converter lets enum values
                    // be given by name, such as "UncPath", instead of by number.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };
                    options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                    config = JsonSerializer.Deserialize<AppUpdateConfig>(json, options);
                }
                catch (JsonException)
                {
                    return;
                }

                if (config is null || !config.Enabled)
                {
                    return;
                }

                switch (config.SourceType)
                {
                    case UpdateSourceType.UncPath:
                    case UpdateSourceType.LocalDevelopment:
                    {
                        var normalizedPath = NormalizeSourceUrl(config.SourceUrl);
                        if (!string.IsNullOrWhiteSpace(normalizedPath))
                        {
                            Environment.SetEnvironmentVariable("VELOPACK_UPDATE_URL", normalizedPath);
                        }
                        break;
                    }
                    case UpdateSourceType.HttpAbsolute:
                    {
                        var normalizedUrl = NormalizeSourceUrl(config.SourceUrl);
                        if (!string.IsNullOrWhiteSpace(normalizedUrl))
                        {
                            var absoluteUrl = new Uri(normalizedUrl).AbsoluteUri;
                            Environment.SetEnvironmentVariable("VELOPACK_UPDATE_URL", absoluteUrl);
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Manipulierte updateconfig: kein Crash.
            }
        }

        private static string? NormalizeSourceUrl(string? sourceUrl)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                return null;
            }

            var value = sourceUrl.Trim();
            if (value.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var uri = new Uri(value);
                    if (uri.IsFile)
                    {
                        return uri.LocalPath;
                    }
                }
                catch
                {
                    return value;
                }
            }

            return value;
        }
    }
}
