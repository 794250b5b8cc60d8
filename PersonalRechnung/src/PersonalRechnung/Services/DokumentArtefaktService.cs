/*
 * Keeps a register of generated documents: each DokumentArtefakt row in RechnungDbContext records
 * type, document number, customer, template and hash, while IDokumentArchivService holds the PDF
 * and optional XML bytes and turns stored relative paths into full paths. AblegenAsync reuses a
 * matching row whose file still exists. Otherwise it archives the bytes first and saves the row
 * afterwards. Lookups run as no-tracking queries, while the methods that change rows load them
 * tracked so that SaveChangesAsync writes the edits. Rows whose file is missing can be listed,
 * relinked to a file on disk, or deleted together with their files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Data;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// EF-Implementierung des Dokumentregisters: <see cref="DokumentArtefakt"/>-Buchungen
/// liegen in der Datenbank, die Bytes im <see cref="IDokumentArchivService"/>.
/// </summary>
public sealed class DokumentArtefaktService : IDokumentArtefaktService
{
    /// <summary>
    /// Row store: read methods query it with AsNoTracking, and write methods load tracked entities
    /// from it.
    /// </summary>
    private readonly RechnungDbContext _db;
    /// <summary>
    /// Holds the document bytes and maps relative paths to full paths, since rows keep only the
    /// relative path.
    /// </summary>
    private readonly IDokumentArchivService _archiv;

    public DokumentArtefaktService(RechnungDbContext db, IDokumentArchivService archiv)
    {
        _db = db;
        _archiv = archiv;
    }

    /// <inheritdoc />
    public async Task<DokumentAblage> AblegenAsync(DokumentArtefaktAnfrage anfrage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        // Zero-length content is rejected before any hashing or lookup, so AblegenAsync does not
        // archive an empty PDF.
        if (anfrage.PdfInhalt.Length == 0)
            throw new ArgumentException("Der Dokumentinhalt ist leer.", nameof(anfrage));

        // Hex hash of the PDF bytes only, so the XML content plays no part in the duplicate check
        // and the same PDF with a different XML counts as identical.
        var hash = DokumentArchivService.Sha256Hex(anfrage.PdfInhalt);

        // Idempotenz: identisches Dokument (Typ, Belegnummer, Inhalt) vorhanden + Datei
        // noch da → bestehende Buchung zurückgeben.
        var vorhanden = await _db.DokumentArtefakte.AsNoTracking()
            .FirstOrDefaultAsync(
                a => a.Typ == anfrage.Typ
                     && a.Belegnummer == anfrage.Belegnummer
                     && a.Sha256 == hash,
                ct)
            .ConfigureAwait(false);
        // A matching row whose PDF has vanished from the archive is not reused. Control falls
        // through and another row with the same type, number and hash is added. Dedupliziert tells
        // the caller that no new bytes were written.
        if (vorhanden is not null && _archiv.Existiert(vorhanden.RelativerPfad))
            return new DokumentAblage(vorhanden, PfadAufloesen(vorhanden), Dedupliziert: true);

        // Bytes are written before the row exists, and the file name, relative path, hash and size
        // stored below all come from the archive's returned receipt, not from the request.
        var nachweis = await _archiv.AblegenAsync(
                anfrage.PdfInhalt, anfrage.Typ, anfrage.Belegnummer, ".pdf", ct).ConfigureAwait(false);
        string? xmlRelativerPfad = null;
        // Null or empty XML is skipped and XmlRelativerPfad stays null. For document number R-17
        // the XML is archived as R-17_EN16931 with a .xml extension, keeping it apart from the
        // PDF.
        if (anfrage.XmlInhalt is { Length: > 0 } xml)
        {
            var xmlNachweis = await _archiv.AblegenAsync(
                    xml, anfrage.Typ, anfrage.Belegnummer + "_EN16931", ".xml", ct)
                .ConfigureAwait(false);
            xmlRelativerPfad = xmlNachweis.RelativerPfad;
        }

        // ErstelltAm is UTC, and the listing and search methods sort on it newest first.
        var artefakt = new DokumentArtefakt
        {
            Typ = anfrage.Typ,
            Belegnummer = anfrage.Belegnummer,
            BelegId = anfrage.BelegId,
            KundeId = anfrage.KundeId,
            Kundenname = anfrage.Kundenname,
            ErstelltAm = System.DateTime.UtcNow,
            VorlageId = anfrage.VorlageId,
            VorlagenName = anfrage.VorlagenName,
            ERechnungProfil = anfrage.ERechnungProfil,
            Dateiname = nachweis.Dateiname,
            RelativerPfad = nachweis.RelativerPfad,
            XmlRelativerPfad = xmlRelativerPfad,
            Sha256 = nachweis.Sha256,
            ByteGroesse = nachweis.ByteGroesse
        };
        _db.DokumentArtefakte.Add(artefakt);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return new DokumentAblage(artefakt, PfadAufloesen(artefakt), Dedupliziert: false);
    }

    /// <inheritdoc />
    public async Task<DokumentArtefakt?> FindeAsync(System.Guid id, CancellationToken ct = default) =>
        await _db.DokumentArtefakte.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct)
            .ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<DokumentArtefakt>> GetAlleAsync(int max = 200, CancellationToken ct = default) =>
        await _db.DokumentArtefakte.AsNoTracking()
            .OrderByDescending(a => a.ErstelltAm)
            .Take(System.Math.Max(1, max))
            .ToListAsync(ct)
            .ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<IReadOnlyList<DokumentArtefakt>> SucheAsync(
        string? begriff = null, DocumentKind? typ = null, int max = 200, CancellationToken ct = default)
    {
        // The type filter goes into the database query, before any ordering or limit.
        var query = _db.DokumentArtefakte.AsNoTracking();
        if (typ.HasValue)
            query = query.Where(a => a.Typ == typ.Value);

        // Without a search term the limit is applied in the database. Math.Max makes a max of zero
        // or less return one row, not none.
        if (string.IsNullOrWhiteSpace(begriff))
            return await query
                .OrderByDescending(a => a.ErstelltAm)
                .Take(System.Math.Max(1, max))
                .ToListAsync(ct)
                .ConfigureAwait(false);

        // With a term, every row of the chosen type is loaded newest first and filtered in memory,
        // so the cost grows with the whole table rather than with max.
        var liste = await query
            .OrderByDescending(a => a.ErstelltAm)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The trimmed term is matched case-insensitively as a substring of Belegnummer or
        // Kundenname, and a null Kundenname simply does not match. Searching " r-17 " also finds
        // R-170. Take runs after filtering, so up to max hits come back.
        var suche = begriff.Trim();
        return liste.Where(a =>
                a.Belegnummer.Contains(suche, System.StringComparison.OrdinalIgnoreCase)
                || (a.Kundenname?.Contains(suche, System.StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(System.Math.Max(1, max))
            .ToList();
    }

    /// <inheritdoc />
    public async Task RegistriereExportAsync(System.Guid artefaktId, string exportPfad, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(exportPfad))
            return;
        // Loaded with tracking so that SaveChangesAsync writes the changed ExportPfade. Blank
        // paths and unknown ids return silently.
        var artefakt = await _db.DokumentArtefakte.FirstOrDefaultAsync(a => a.Id == artefaktId, ct)
            .ConfigureAwait(false);
        if (artefakt is null)
            return;
        // ExportPfade is one semicolon-joined string. Entries are trimmed and empty ones dropped,
        // so a stored "a.pdf;;b.pdf " reads as two entries and is rejoined as "a.pdf;b.pdf;new" on
        // the next add.
        var vorhanden = (artefakt.ExportPfade ?? string.Empty).Split(';',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // The comparison ignores case, so registering C:\Out\R-17.pdf after c:\out\r-17.pdf
        // changes nothing.
        if (vorhanden.Any(p => string.Equals(p, exportPfad, System.StringComparison.OrdinalIgnoreCase)))
            return;
        artefakt.ExportPfade = string.Join(';', vorhanden.Append(exportPfad));
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DokumentArtefakt>> ErmittleFehlendeAsync(CancellationToken ct = default)
    {
        // Loads every row and asks the archive about each one. Only the PDF path is checked, not
        // XmlRelativerPfad.
        var alle = await _db.DokumentArtefakte.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        return alle.Where(a => !_archiv.Existiert(a.RelativerPfad)).ToList();
    }

    /// <inheritdoc />
    public async Task<bool> VerknuepfeNeuAsync(System.Guid artefaktId, string dateiPfad, CancellationToken ct = default)
    {
        // Returns false without touching the database for a blank path or a file that does not
        // exist, and also returns false for an unknown id.
        if (string.IsNullOrWhiteSpace(dateiPfad) || !System.IO.File.Exists(dateiPfad))
            return false;
        var artefakt = await _db.DokumentArtefakte.FirstOrDefaultAsync(a => a.Id == artefaktId, ct)
            .ConfigureAwait(false);
        if (artefakt is null)
            return false;

        // Dokument unter dem Belegtyp erneut ablegen.
        var bytes = await System.IO.File.ReadAllBytesAsync(dateiPfad, ct).ConfigureAwait(false);
        // The replacement is archived under the row's own type and number. Only the four PDF
        // fields are overwritten, XmlRelativerPfad and the metadata stay, and no old archive file
        // is removed here.
        var ablage = await _archiv.AblegenAsync(bytes, artefakt.Typ, artefakt.Belegnummer, ".pdf", ct)
            .ConfigureAwait(false);
        artefakt.Dateiname = ablage.Dateiname;
        artefakt.RelativerPfad = ablage.RelativerPfad;
        artefakt.Sha256 = ablage.Sha256;
        artefakt.ByteGroesse = ablage.ByteGroesse;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task LoescheAsync(System.Guid artefaktId, bool dateiLoeschen = false, CancellationToken ct = default)
    {
        var artefakt = await _db.DokumentArtefakte.FirstOrDefaultAsync(a => a.Id == artefaktId, ct)
            .ConfigureAwait(false);
        if (artefakt is null)
            return;
        // Files go first and the row second. Because LoescheDateiWennVorhanden swallows I/O and
        // access errors, the row is removed even when a file cannot be deleted.
        if (dateiLoeschen)
            LoescheDateiWennVorhanden(artefakt.RelativerPfad);
        // The XML file is only deleted when a path for it was recorded.
        if (dateiLoeschen && !string.IsNullOrWhiteSpace(artefakt.XmlRelativerPfad))
            LoescheDateiWennVorhanden(artefakt.XmlRelativerPfad);
        _db.DokumentArtefakte.Remove(artefakt);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public string PfadAufloesen(DokumentArtefakt artefakt) => _archiv.Aufloesen(artefakt.RelativerPfad);

    private void LoescheDateiWennVorhanden(string relativerPfad)
    {
        try
        {
            // Resolved through the same archive call that PfadAufloesen uses, so the same relative
            // path maps to the same full path.
            var vollerPfad = _archiv.Aufloesen(relativerPfad);
            if (System.IO.File.Exists(vollerPfad))
                System.IO.File.Delete(vollerPfad);
        }
        catch (System.IO.IOException)
        {
            /* Dateilöschung ist kosmetisch — Buchung wird trotzdem entfernt */
        }
        catch (System.UnauthorizedAccessException)
        {
            /* dito */
        }
    }
}
