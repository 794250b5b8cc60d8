using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.Net.Http;
using global::System.Threading;
using global::System.Threading.Tasks;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Runtime.CompilerServices;
using global::Velopack;
using global::Velopack.Sources;

namespace PersonalRechnung.Services;

/// <summary>
/// Konfiguration für App-Updates (Velopack).
/// Wird aus <c>app-update.json</c> im Benutzerdatenordner
/// (<c>%LocalAppData%\PersonalRechnung</c>) geladen.
/// </summary>
public sealed class AppUpdateConfig
{
	/// <summary>Schaltet Update-Prüfung für diesen Kanal ein oder aus.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary>GitHub-Repository-Besitzer (z.B. "Zenvemex").</summary>
	public string Owner { get; set; } = "Zenvemex";

	/// <summary>GitHub-Repository-Name (z.B. "PersonalRechnung").</summary>
	public string Repo { get; set; } = "PersonalRechnung";

	/// <summary>Repository-URL für GithubSource.</summary>
	public string? SourceUrl { get; set; }

	/// <summary>Vollständige URL zum Velopack-Feed.</summary>
	public string? FeedUrl { get; set; }

	/// <summary>Typ der Updatequelle (z.B. FileSource, GithubSource).</summary>
	public UpdateSourceType SourceType { get; set; }

	/// <summary>Optionales GitHub-Token.</summary>
	public string? GitHubToken { get; set; }

	/// <summary>Optionale Zusatz-Header für den Feed-Download.</summary>
	public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

	/// <summary>Gibt an, ob Vorabversionen berücksichtigt werden.</summary>
	public bool Prerelease { get; set; }

	/// <summary>Optionaler Releasekanal (z.B. "latest", "beta").</summary>
	public string? Channel { get; set; }
}

public interface IAppUpdateConfigService
{
	/// <summary>Lädt die Update-Konfiguration.</summary>
	Task<AppUpdateConfig> LoadAsync(CancellationToken ct = default);
}

public sealed class AppUpdateConfigService : IAppUpdateConfigService
{
	private const string ConfigFileName = "app-update.json";
	private readonly string _configPath;
	public AppUpdateConfigService()
	{
		// The path is fixed at construction. Later changes to the data directory variable are not
		// picked up.
		_configPath = GetConfigPath();
		// Beim Start einmalig die mitgelieferte app-update.json im Datenordner ablegen.
		EnsureConfigInDataFolder();
	}

	/// <summary>
	/// Pfad der schreibbaren Update-Konfigurationsdatei im Datenordner
	/// (<see cref="Services.AppStoragePaths.GetDataFolder"/>).
	/// </summary>
	public static string GetConfigPath()
		=> Path.Combine(Services.AppStoragePaths.GetDataFolder(), ConfigFileName);

	/// <summary>
	/// Kopiert die in der Software mitgelieferte <c>app-update.json</c> einmalig
	/// in den schreibbaren Nutzerdatenordner, sofern dort noch keine vorhanden ist.
	/// Bereits vorhandene Datei bleibt unangetastet – manuelle Aenderungen werden
	/// nicht übersteuert. Fehler werden ignoriert.
	/// </summary>
	public static void EnsureConfigInDataFolder()
	{
		try
		{
			var ziel = GetConfigPath();
			// An existing file is never replaced, so manual edits survive updates of the bundled
			// file.
			if (File.Exists(ziel)) { return; }                // schon vorhanden – nichts tun
			var alt = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
			if (!File.Exists(alt)) { return; }                // im AppBase nichts gefunden
			Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
			// overwrite: false also makes the copy fail, not overwrite, if the file appeared in
			// between. That failure is swallowed below.
			File.Copy(alt, ziel, overwrite: false);
		}
		catch
		{
			// Fehler beim Kopieren werden ignoriert.
		}
	}

	public async Task<AppUpdateConfig> LoadAsync(CancellationToken ct = default)
	{
		try
		{
			// The constructor has already tried the bundled copy. This path is reached only when
			// none existed or the copy failed.
			if (!File.Exists(_configPath))
			{
				// Defaults persistieren, damit der Helfer im Datenordner eine Datei vorfindet
				var defaults = new AppUpdateConfig();
				await SaveDefaultsAsync(defaults, ct).ConfigureAwait(false);
				return defaults;
			}
			await using var stream = File.OpenRead(_configPath);
			var json = await JsonSerializer.DeserializeAsync<AppUpdateConfig>(stream, cancellationToken: ct).ConfigureAwait(false);
			// A file containing JSON null deserializes to null, which falls back to defaults.
			return json ?? new AppUpdateConfig();
		}
		catch
		{
			// Fail safe: keine Updates, aber App läuft weiter.
			return new AppUpdateConfig();
		}
	}

	private async Task SaveDefaultsAsync(AppUpdateConfig config, CancellationToken ct)
	{
		try
		{
			// File.Create truncates, but this runs only when the file is absent.
			await using var stream = File.Create(_configPath);
			// Indented output keeps the file readable for hand editing.
			await JsonSerializer.SerializeAsync(stream, config, new JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
		}
		catch
		{
			// Kann nicht schreiben – schweigend ignorieren.
		}
	}
}

/// <summary>
/// Ergebnis des Update-Checks; UI-neutral, kommt aus dem Service.
/// </summary>
public sealed record AppUpdateStatus(
	bool IsUpdateAvailable,
	string? Version = null,
	string? Message = null);
