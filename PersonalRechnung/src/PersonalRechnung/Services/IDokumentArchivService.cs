using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Archiviert erzeugte Dokumente.
/// </summary>
public interface IDokumentArchivService
{
    /// <summary>Archiv-Wurzelordner.</summary>
    string ArchivOrdner { get; }

    /// <summary>Relativen Archivpfad in einen absoluten Pfad unter <see cref="ArchivOrdner"/> übersetzen.</summary>
    string Aufloesen(string relativerPfad);

    /// <summary>
    /// belegnummer may be null; the file extension is passed separately from the content bytes.
    /// </summary>
    Task<DateiAblage> AblegenAsync(byte[] inhalt, DocumentKind typ, string? belegnummer,
        string endung, CancellationToken ct = default);

    /// <summary>
    /// Takes a relative path, as Aufloesen and LesenAsync do.
    /// </summary>
    bool Existiert(string relativerPfad);

    Task<byte[]> LesenAsync(string relativerPfad, CancellationToken ct = default);
}
