using System.IO;
using System.Text.Json;
using PersonalRechnung.Services;

namespace PersonalRechnung.Services.Features;

/// <summary>
/// Persistiert den Trial-Zustand als JSON in den <see cref="AppStoragePaths.GetDataFolder()">Datenordner</see>.
/// Fehlende oder unlesbare Datei = kein Trial gespeichert.
/// </summary>
public sealed class FileTrialStore : ITrialStore
{
    private const string FileName = "trial.json";

    private readonly string _path;

    public FileTrialStore()
    {
        // The data folder is resolved once at construction.
        _path = Path.Combine(AppStoragePaths.GetDataFolder(), FileName);
    }

    public TrialState? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var json = File.ReadAllText(_path);
            // JSON "null" deserializes to null and means no trial, just like a missing or corrupt
            // file. ResolveTrial then starts a new trial.
            return JsonSerializer.Deserialize<TrialState>(json);
        }
        catch
        {
            // Beschaedigte Zustandsdatei = kein Trial-Zustand. Wirf nie.
            return null;
        }
    }

    public void Save(TrialState state)
    {
        try
        {
            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_path, json);
        }
        catch
        {
            // Best-effort: schlaegt das Schreiben fehl, bleibt der Zustand ungespeichert. Kein Absturz.
        }
    }
}
