using System.IO;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>
/// Ein in den Firmendaten gespeicherter Ordner; ohne Angabe gilt ein Unterordner im Datenverzeichnis.
/// Gemeinsame Grundlage von <see cref="VorlagenPfadService"/> und <see cref="AusgabePfadService"/>.
/// </summary>
public abstract class GespeicherterOrdnerService
{
    private readonly EigeneDatenStorageService _storage;
    private readonly string _unterordner;
    private readonly Func<EigeneDaten, string?> _lesen;
    private readonly Action<EigeneDaten, string?> _schreiben;

    /// <summary>Der gespeicherte Ordner; <c>null</c>, wenn der Standardordner gilt.</summary>
    protected string? Gespeichert { get; private set; }

    /// <summary>Initialisiert den Dienst und liest den gespeicherten Ordner.</summary>
    protected GespeicherterOrdnerService(
        EigeneDatenStorageService storage,
        string unterordner,
        Func<EigeneDaten, string?> lesen,
        Action<EigeneDaten, string?> schreiben)
    {
        _storage = storage;
        _unterordner = unterordner;
        _lesen = lesen;
        _schreiben = schreiben;
        // The constructor blocks on LoadAsync. Any exception, including a read error, leaves the
        // standard folder in effect.
        Gespeichert = LeseGespeichertenOrdner();
    }

    /// <inheritdoc cref="IVorlagenPfadService.StandardOrdner" />
    public string StandardOrdner => Path.Combine(AppStoragePaths.GetDataFolder(), _unterordner);

    /// <inheritdoc cref="IVorlagenPfadService.AktuellerOrdner" />
    public string AktuellerOrdner
    {
        // Every read creates the folder if missing, so this getter can throw IO exceptions.
        get
        {
            var pfad = Gespeichert ?? StandardOrdner;
            Directory.CreateDirectory(pfad);
            return pfad;
        }
    }

    /// <inheritdoc cref="IVorlagenPfadService.LadeAsync" />
    public async Task<string> LadeAsync(CancellationToken ct = default)
    {
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        // Refreshes from storage, overriding the value read in the constructor.
        Gespeichert = Normalisiere(_lesen(daten));
        return AktuellerOrdner;
    }

    /// <summary>Speichert den Ordner (leer: Standardordner) und legt ihn an.</summary>
    protected async Task SetzeAsync(string? pfad)
    {
        // Load, modify, save: Gespeichert changes only after SaveAsync succeeds. An empty or
        // whitespace path is stored as null, which means the standard folder.
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        var normalisiert = Normalisiere(pfad);
        _schreiben(daten, normalisiert);
        await _storage.SaveAsync(daten).ConfigureAwait(false);

        Gespeichert = normalisiert;
        Directory.CreateDirectory(AktuellerOrdner);
    }

    /// <summary>
    /// Liest den gespeicherten Ordner synchron.
    /// </summary>
    private string? LeseGespeichertenOrdner()
    {
        try
        {
            return Normalisiere(_lesen(_storage.LoadAsync().GetAwaiter().GetResult()));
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
