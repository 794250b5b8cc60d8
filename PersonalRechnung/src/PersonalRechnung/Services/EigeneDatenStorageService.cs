/*
 * Stores the company's own data as one indented JSON file, eigeneDaten.json, in the app data
 * folder, and keeps the last loaded or saved instance in memory. LoadAsync reads the file once and
 * afterwards returns the cached object. Loading and saving both run EnsureMahnwesenDefaults and
 * push the tax-rate entries into SteuerKategorieExtensions, so that shared table follows each load
 * and save. GetAktuellerSteuersatzEintrag reads only the cache and therefore needs LoadAsync,
 * InitializeAsync or SaveAsync first. ReadSavedUiSprache reads the language synchronously and
 * falls back to "de".
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public class EigeneDatenStorageService
{
    private readonly string _jsonPath;
    /// <summary>
    /// Null until the first load or save. After that LoadAsync never rereads the file, so outside
    /// edits to it are not seen.
    /// </summary>
    private EigeneDaten? _cachedDaten;

    public EigeneDatenStorageService()
    {
        // eigeneDaten.json neben den Datenbanken — SQLite und Unternehmensprofil
        // liegen damit immer gemeinsam im Datenordner.
        var basePath = AppStoragePaths.GetDataFolder();
        _jsonPath = Path.Combine(basePath, "eigeneDaten.json");
    }

    /// <summary>
    /// Synchrones Best-Effort-Lesen von UiSprache für den Avalonia-Startup (vor dem
    /// asynchronen Cache-Aufbau).
    /// </summary>
    public string ReadSavedUiSprache()
    {
        // Once the cache exists it takes precedence over the file, and a blank value falls back to
        // "de".
        if (_cachedDaten is not null)
            return string.IsNullOrWhiteSpace(_cachedDaten.UiSprache) ? "de" : _cachedDaten.UiSprache;

        try
        {
            if (!File.Exists(_jsonPath))
                return "de";
            // Any failure, including unreadable or malformed JSON, yields "de" through the catch.
            // The property lookup is case-sensitive, and a non-string value also gives "de".
            using var doc = JsonDocument.Parse(File.ReadAllText(_jsonPath));
            if (doc.RootElement.TryGetProperty("UiSprache", out var uiSprache)
                && uiSprache.ValueKind == JsonValueKind.String)
            {
                var value = uiSprache.GetString();
                return string.IsNullOrWhiteSpace(value) ? "de" : value!;
            }

            return "de";
        }
        catch
        {
            return "de";
        }
    }

    public async Task<EigeneDaten> LoadAsync()
    {
        if (_cachedDaten is not null)
        {
            // Defaults and tax entries are reapplied on every call, even from the cache, so edits
            // made to the cached object are normalised again.
            _cachedDaten.EnsureMahnwesenDefaults();
            SteuerKategorieExtensions.SetSteuersatzEintraege(_cachedDaten.SteuersatzEintraege);
            return _cachedDaten;
        }

        if (!File.Exists(_jsonPath))
        {
            _cachedDaten = new EigeneDaten();
            _cachedDaten.EnsureMahnwesenDefaults();
            SteuerKategorieExtensions.SetSteuersatzEintraege(_cachedDaten.SteuersatzEintraege);
            return _cachedDaten;
        }

        await using var stream = File.OpenRead(_jsonPath);
        // A file containing JSON null gives a new default instance, while malformed JSON throws
        // from DeserializeAsync and leaves the cache unset.
        _cachedDaten = await JsonSerializer.DeserializeAsync<EigeneDaten>(stream) ?? new EigeneDaten();
        _cachedDaten.EnsureMahnwesenDefaults();
        SteuerKategorieExtensions.SetSteuersatzEintraege(_cachedDaten.SteuersatzEintraege);
        return _cachedDaten;
    }

    public async Task InitializeAsync()
    {
        await LoadAsync();
    }

    public async Task SaveAsync(EigeneDaten daten)
    {
        // Defaults are applied before writing so the file holds them. The passed object itself
        // becomes the cache, so later changes the caller makes to it show up in reads.
        daten.EnsureMahnwesenDefaults();
        await using var stream = File.Create(_jsonPath);
        await JsonSerializer.SerializeAsync(stream, daten, new JsonSerializerOptions { WriteIndented = true });
        _cachedDaten = daten;
        SteuerKategorieExtensions.SetSteuersatzEintraege(daten.SteuersatzEintraege);
    }

    /// <summary>Aktuell gültigen Steuersatz-Eintrag liefern (Cache-basiert).</summary>
    public SteuersatzEintrag? GetAktuellerSteuersatzEintrag(SteuerKategorie kategorie)
    {
        var daten = _cachedDaten ?? new EigeneDaten();
        // Today is taken in local time and both bounds are inclusive. With open-ended entries
        // starting at A and a later B, both valid today, B is returned because the latest start
        // wins.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        return daten.SteuersatzEintraege
            .Where(x => x.Kategorie == kategorie && x.GueltigAb <= heute && (x.GueltigBis == null || x.GueltigBis >= heute))
            .OrderByDescending(x => x.GueltigAb)
            .FirstOrDefault();
    }
}
