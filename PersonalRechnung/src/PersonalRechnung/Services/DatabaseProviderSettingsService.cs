/*
 * Reads the database provider choice from a JSON file in the data folder and falls back to SQLite
 * when the file is absent. The SQLite database path is always the fixed file name inside the data
 * folder. Property names must match the JSON keys exactly, because the serializer options only add
 * the enum converter.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

/// <summary>
/// Liest die Datenbankanbieter-Einstellungen aus <c>database.json</c> im Datenordner.
/// Ohne Datei: SQLite, Datei <c>PersonalRechnung.db</c> im Datenordner.
/// </summary>
public sealed class DatabaseProviderSettingsService : IDatabaseProviderSettingsService
{
    public const string ConfigFileName = "database.json";
    public const string SqliteFileName = "PersonalRechnung.db";

    /// <summary>
    /// Reads synchronously and wraps the result in a completed task; read and parse errors are not
    /// caught and are thrown straight from the call.
    /// </summary>
    public Task<DatabaseProviderSettings> LoadAsync(CancellationToken ct = default)
    {
        var configPath = Path.Combine(AppStoragePaths.GetDataFolder(), ConfigFileName);
        if (!File.Exists(configPath))
        {
            return Task.FromResult(new DatabaseProviderSettings());
        }

        // The string enum converter lets the provider be written by name in the file.
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        var settings = JsonSerializer.Deserialize<DatabaseProviderSettings>(File.ReadAllText(configPath), options);
        return Task.FromResult(settings ?? new DatabaseProviderSettings());
    }

    public string GetSqliteDbPath(DatabaseProviderSettings settings)
    {
        return Path.Combine(AppStoragePaths.GetDataFolder(), SqliteFileName);
    }
}
