using System.IO;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Hält den konfigurierbaren Ausgabeordner für fertige Dokumente (<see cref="Core.Models.EigeneDaten.AusgabeOrdner"/>);
/// je Belegtyp liegt darunter ein Unterordner.
/// </summary>
public sealed class AusgabePfadService : GespeicherterOrdnerService, IAusgabePfadService
{
    /// <summary>Initialisiert den Dienst.</summary>
    public AusgabePfadService(EigeneDatenStorageService storage)
        : base(storage, "Ausgabe", d => d.AusgabeOrdner, (d, pfad) => d.AusgabeOrdner = pfad)
    {
    }

    /// <inheritdoc />
    public bool BasisKonfiguriert => Gespeichert is not null;

    /// <inheritdoc />
    public Task SetzeBasisOrdnerAsync(string? pfad, CancellationToken ct = default) => SetzeAsync(pfad);

    /// <inheritdoc />
    public string OrdnerFuer(DocumentKind typ)
    {
        // Same path as OrdnerUebersicht, which only builds it; here the folder is also created.
        // Without a saved base folder StandardOrdner is used, with the DocumentKind name as
        // subfolder.
        var pfad = OrdnerUebersicht(typ);
        // Does nothing when the folder already exists, so calling this every time is fine.
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <inheritdoc />
    public string OrdnerUebersicht(DocumentKind typ) => Path.Combine(Gespeichert ?? StandardOrdner, typ.ToString());
}
