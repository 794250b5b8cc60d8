using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace PersonalRechnung.Services
{
    // <summary>
    // Lokaler JSON-Speicher im zentralen App-Datenverzeichnis (AppStoragePaths).
    // Footer.12 — früher bin-Ordner, jetzt neben der DB.
    // </summary>
    public class StorageService<T> where T : new()
    {
        private readonly string _jsonPath;

        // <summary>
        // Initialisiert den StorageService.
        // </summary>
        // <param name="fileName">Name der Datei (z.B. bearbeitungskosten.json)</param>
        public StorageService(string fileName)
        {
            // The full path is fixed once, when the service is created.
            var basePath = AppStoragePaths.GetDataFolder();
            _jsonPath = Path.Combine(basePath, fileName);
        }

        // <summary>
        // Lädt Daten aus der JSON-Datei. Gibt ein leeres Objekt zurück, falls Datei nicht existiert.
        // </summary>
        // <returns>Geladene Daten oder neues Objekt</returns>
        public async Task<T> LoadAsync()
        {
            // A missing file and a file containing only the JSON literal null both yield a new T.
            // Malformed JSON throws to the caller.
            if (!File.Exists(_jsonPath))
                return new T();

            using var stream = File.OpenRead(_jsonPath);
            return await JsonSerializer.DeserializeAsync<T>(stream) ?? new T();
        }

        // <summary>
        // Speichert Daten als JSON-Datei.
        // </summary>
        // <param name="daten">Zu speichernde Daten</param>
        public async Task SaveAsync(T daten)
        {
            // File.Create empties an existing file as soon as the stream opens, before the new
            // content is written.
            using var stream = File.Create(_jsonPath);
            await JsonSerializer.SerializeAsync(stream, daten, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
    }
}
