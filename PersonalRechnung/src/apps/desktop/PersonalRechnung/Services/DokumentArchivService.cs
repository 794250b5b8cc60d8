/*
 * Stores generated document bytes as files in a documents folder inside the app data folder, with
 * one subfolder per document kind. It reads them back through paths relative to that folder.
 * AblegenAsync builds a name from a sanitized document number and the local time, picks a free
 * file name, writes the bytes and returns the relative path, file name, SHA-256 hex and size.
 * Aufloesen maps stored paths back to absolute ones for Existiert and LesenAsync.
 */
using System.Security.Cryptography;

namespace PersonalRechnung.Services;

/// <summary>Metadaten einer archivierten Datei.</summary>
public sealed record DateiAblage(string RelativerPfad, string Dateiname, string Sha256, long ByteGroesse);

/// <summary>
/// Lokales Dokumentenarchiv für erzeugte Dokumente. Unter
/// <c>&lt;Datenordner&gt;\Dokumente</c> liegt je DocumentKind ein Unterordner,
/// Dateiname <c>{Belegnummer}_{yyyyMMdd-HHmmss}{Endung}</c>. Zurückgegebene Pfade sind
/// relativ zum Dokumentenordner.
/// </summary>
public sealed class DokumentArchivService : IDokumentArchivService
{
    private const string Unterordner = "Dokumente";

    /// <summary>Dokumentenordner; der Unterordner wird beim Zugriff angelegt.</summary>
    public string ArchivOrdner
    {
        get
        {
            var pfad = Path.Combine(AppStoragePaths.GetDataFolder(), Unterordner);
            // CreateDirectory does nothing when the folder exists, so every read of this property
            // makes sure the folder is there.
            Directory.CreateDirectory(pfad);
            return pfad;
        }
    }

    /// <summary>Relativen Pfad in einen absoluten auflösen; absolute Pfade bleiben unverändert.</summary>
    public string Aufloesen(string relativerPfad)
    {
        // An empty path resolves to the archive folder itself, which File.Exists rejects.
        // Existiert and LesenAsync therefore report false or null.
        if (string.IsNullOrWhiteSpace(relativerPfad)) return ArchivOrdner;
        return Path.IsPathRooted(relativerPfad) ? relativerPfad : Path.Combine(ArchivOrdner, relativerPfad);
    }

    public async Task<DateiAblage> AblegenAsync(
        byte[] inhalt,
        Printing.DocumentKind typ,
        string belegnummer,
        string endung,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        // The subfolder name is the enum member's name.
        var ordner = Path.Combine(ArchivOrdner, typ.ToString());
        Directory.CreateDirectory(ordner);
        // The timestamp has one-second resolution, so two files with the same number in one second
        // share a name until EindeutigerPfad resolves it. The extension is appended as given, so
        // it must include its dot.
        var name = $"{Bereinige(belegnummer)}_{DateTime.Now:yyyyMMdd-HHmmss}{endung}";
        var ziel = EindeutigerPfad(ordner, name);
        await File.WriteAllBytesAsync(ziel, inhalt, ct).ConfigureAwait(false);
        // The hash and size are computed from the in-memory bytes, not from the written file.
        return new DateiAblage(
            Path.GetRelativePath(ArchivOrdner, ziel),
            Path.GetFileName(ziel),
            Sha256Hex(inhalt),
            inhalt.LongLength);
    }

    public bool Existiert(string relativerPfad) =>
        !string.IsNullOrWhiteSpace(relativerPfad) && File.Exists(Aufloesen(relativerPfad));

    public async Task<byte[]?> LesenAsync(string relativerPfad, CancellationToken ct = default)
    {
        var voll = Aufloesen(relativerPfad);
        // A missing file yields null instead of an exception.
        return File.Exists(voll) ? await File.ReadAllBytesAsync(voll, ct).ConfigureAwait(false) : null;
    }

    /// <summary>SHA-256 als Kleinbuchstaben-Hex.</summary>
    public static string Sha256Hex(byte[] inhalt) =>
        Convert.ToHexString(SHA256.HashData(inhalt)).ToLowerInvariant();

    private static string Bereinige(string belegnummer)
    {
        var basis = string.IsNullOrWhiteSpace(belegnummer) ? "Dokument" : belegnummer.Trim();
        var teile = new System.Text.StringBuilder(basis.Length);
        foreach (var ch in basis)
            teile.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-');
        // Leading and trailing dashes are stripped. An input such as "/#" turns into "--", then an
        // empty string, and falls back to "Dokument".
        var result = teile.ToString().Trim('-');
        return result.Length == 0 ? "Dokument" : result;
    }

    private static string EindeutigerPfad(string ordner, string dateiName)
    {
        var kandidat = Path.Combine(ordner, dateiName);
        if (!File.Exists(kandidat)) return kandidat;
        var stamm = Path.GetFileNameWithoutExtension(dateiName);
        var endung = Path.GetExtension(dateiName);
        // Numbering starts at 2 and continues until a free name is found. If "A_x.pdf" exists, the
        // next tries are "A_x_2.pdf", then "A_x_3.pdf".
        for (var i = 2; ; i++)
        {
            var alternativ = Path.Combine(ordner, $"{stamm}_{i}{endung}");
            if (!File.Exists(alternativ)) return alternativ;
        }
    }
}
