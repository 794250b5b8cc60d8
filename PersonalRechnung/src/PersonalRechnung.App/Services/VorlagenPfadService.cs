/*
 * Stores the template folder through the saved-folder base class, passing "Templates" and the
 * VorlagenOrdner field of the user data, and resolves stored template paths against it.
 */
using System.IO;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>
/// Hält den konfigurierbaren Ordner für Rechnungsvorlagen.
/// </summary>
public sealed class VorlagenPfadService : GespeicherterOrdnerService, IVorlagenPfadService
{
    /// <summary>Initialisiert den Dienst.</summary>
    public VorlagenPfadService(EigeneDatenStorageService storage)
        : base(storage, "Templates", d => d.VorlagenOrdner, (d, pfad) => d.VorlagenOrdner = pfad)
    {
    }

    /// <inheritdoc />
    public Task SetzeOrdnerAsync(string? pfad, CancellationToken ct = default) => SetzeAsync(pfad);

    /// <inheritdoc />
    public string Aufloesen(string? pfad)
    {
        // An empty path resolves to the folder itself.
        if (string.IsNullOrWhiteSpace(pfad))
            return AktuellerOrdner;

        // Rooted paths are returned unchanged; relative ones are joined to the current folder, so
        // they follow a folder change.
        return Path.IsPathRooted(pfad) ? pfad : Path.Combine(AktuellerOrdner, pfad);
    }
}
