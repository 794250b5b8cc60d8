using System.IO;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Hält den konfigurierbaren Ausgabeordner für fertige Dokumente (<see cref="Core.Models.EigeneDaten.AusgabeOrdner"/>);
/// je Belegtyp liegt darunter ein Unterordner.
/// </summary>
public sealed class AusgabePfadService : IAusgabePfadService
{
    /// <summary>Name des Standard-Unterordners im Datenverzeichnis.</summary>
    private const string Unterordner = "Ausgabe";

    private readonly EigeneDatenStorageService _storage;
    private string? _aktuell;

    /// <summary>Initialisiert den Dienst.</summary>
    public AusgabePfadService(EigeneDatenStorageService storage)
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
    public bool BasisKonfiguriert => _aktuell is not null;

    /// <inheritdoc />
    public async Task<string> LadeAsync(CancellationToken ct = default)
    {
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        _aktuell = Normalisiere(daten.AusgabeOrdner);
        return AktuellerOrdner;
    }

    /// <inheritdoc />
    public async Task SetzeBasisOrdnerAsync(string? pfad, CancellationToken ct = default)
    {
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        var normalisiert = Normalisiere(pfad);
        daten.AusgabeOrdner = normalisiert;
        await _storage.SaveAsync(daten).ConfigureAwait(false);

        _aktuell = normalisiert;
        Directory.CreateDirectory(AktuellerOrdner);
    }

    /// <inheritdoc />
    public string OrdnerFuer(DocumentKind typ)
    {
        var pfad = OrdnerUebersicht(typ);
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <inheritdoc />
    public string OrdnerUebersicht(DocumentKind typ) => Path.Combine(_aktuell ?? StandardOrdner, typ.ToString());

    /// <summary>
    /// Liest den gespeicherten Ordner synchron.
    /// </summary>
    private string? LeseGespeichertenOrdner()
    {
        try
        {
            return Normalisiere(_storage.LoadAsync().GetAwaiter().GetResult().AusgabeOrdner);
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
