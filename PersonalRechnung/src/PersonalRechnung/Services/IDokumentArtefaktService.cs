/*
 * Tracks stored document artifacts by Guid: filing a request, finding, listing and searching,
 * recording exports, finding missing ones, relinking to a file, deleting, and resolving an
 * artifact's path.
 */
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

public interface IDokumentArtefaktService
{
    Task<DokumentAblage> AblegenAsync(DokumentArtefaktAnfrage anfrage, CancellationToken ct = default);

    /// <summary>
    /// The nullable result allows for an id with no artifact.
    /// </summary>
    Task<DokumentArtefakt?> FindeAsync(System.Guid id, CancellationToken ct = default);

    /// <summary>
    /// max caps the list and defaults to 200.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyList<DokumentArtefakt>> GetAlleAsync(
        int max = 200, CancellationToken ct = default);

    /// <summary>
    /// Both filters are optional and default to null; max defaults to 200, as in GetAlleAsync.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyList<DokumentArtefakt>> SucheAsync(
        string? begriff = null, DocumentKind? typ = null, int max = 200, CancellationToken ct = default);

    Task RegistriereExportAsync(System.Guid artefaktId, string exportPfad, CancellationToken ct = default);

    Task<System.Collections.Generic.IReadOnlyList<DokumentArtefakt>> ErmittleFehlendeAsync(
        CancellationToken ct = default);

    Task<bool> VerknuepfeNeuAsync(System.Guid artefaktId, string dateiPfad, CancellationToken ct = default);

    /// <summary>
    /// dateiLoeschen defaults to false unless the caller passes true.
    /// </summary>
    Task LoescheAsync(System.Guid artefaktId, bool dateiLoeschen = false, CancellationToken ct = default);

    string PfadAufloesen(DokumentArtefakt artefakt);
}
