/*
 * Exposes the base output folder: a default, the current one, whether a base is configured,
 * loading and setting it, and folders per DocumentKind.
 */
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Basis-"Dokumenten-Ordner": der vom Benutzer konfigurierbare Schreibort.
/// </summary>
public interface IAusgabePfadService
{
    string StandardOrdner { get; }

    string AktuellerOrdner { get; }
    bool BasisKonfiguriert { get; }

    Task<string> LadeAsync(CancellationToken ct = default);
    /// <summary>
    /// The path parameter is nullable, so callers may pass no folder.
    /// </summary>
    Task SetzeBasisOrdnerAsync(string? pfad, CancellationToken ct = default);

    string OrdnerFuer(DocumentKind typ);

    string OrdnerUebersicht(DocumentKind typ);
}
