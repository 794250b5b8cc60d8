using System.IO;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>
/// Hält den konfigurierbaren Ordner für Rechnungsvorlagen.
/// </summary>
public sealed class VorlagenPfadService : IVorlagenPfadService
{
    /// <summary>Name des Standard-Unterordners im Datenverzeichnis.</summary>
    private const string Unterordner = "Templates";

    private readonly EigeneDatenStorageService _storage;
    private string? _aktuell;

    /// <summary>Initialisiert den Dienst.</summary>
    public VorlagenPfadService(EigeneDatenStorageService storage)
    {
        _storage = storage;
        _aktuell = LeseGespeichertenOrdner();
    }

    /// <inheritdoc />
    public string StandardOrdner => Path.Combine(AppStoragePaths.GetDataFolder(), Unterordner);

    /// <inheritdoc />
    public string AktuellerOrdner
    {
        get
        {
            var pfad = _aktuell ?? StandardOrdner;
            Directory.CreateDirectory(pfad);
            return pfad;
        }
    }

    /// <inheritdoc />
    public async Task<string> LadeAsync(CancellationToken ct = default)
    {
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        _aktuell = Normalisiere(daten.VorlagenOrdner);
        return AktuellerOrdner;
    }

    /// <inheritdoc />
    public async Task SetzeOrdnerAsync(string? pfad, CancellationToken ct = default)
    {
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        var normalisiert = Normalisiere(pfad);
        daten.VorlagenOrdner = normalisiert;
        await _storage.SaveAsync(daten).ConfigureAwait(false);

        _aktuell = normalisiert;
        Directory.CreateDirectory(AktuellerOrdner);
    }

    /// <inheritdoc />
    public string Aufloesen(string? pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad))
            return AktuellerOrdner;

        return Path.IsPathRooted(pfad) ? pfad : Path.Combine(AktuellerOrdner, pfad);
    }

    /// <summary>
    /// Liest den gespeicherten Ordner synchron.
    /// </summary>
    private string? LeseGespeichertenOrdner()
    {
        try
        {
            return Normalisiere(_storage.LoadAsync().GetAwaiter().GetResult().VorlagenOrdner);
        }
        catch (Exception)
        {
            // Ohne lesbare Daten gilt der Standardordner.
            return null;
        }
    }

    /// <summary>Entfernt Leerzeichen; leere Werte werden zu <c>null</c>.</summary>
    private static string? Normalisiere(string? pfad) =>
        string.IsNullOrWhiteSpace(pfad) ? null : pfad.Trim();
}
