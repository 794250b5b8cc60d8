/*
 * Finds duplicate customers and articles and merges each group into one record. ErstellePlanAsync
 * reads every customer and article untracked and lets the extraction helpers form merge
 * suggestions. Each merge method reloads the suggested records tracked and picks a master. It then
 * repoints dependent invoices and contacts, or positions, to that master and deletes the rest.
 * Every merge is written with a single SaveChangesAsync call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Stammdaten;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

public sealed record DublettenBereinigungErgebnis(
    int ZusammengefuehrteKunden,
    int ZusammengefuehrteArtikel,
    int UmgehaengteRechnungen,
    int UmgehaengtePositionen)
{
    /// <summary>
    /// Shared zero result with all four counts at 0.
    /// </summary>
    public static readonly DublettenBereinigungErgebnis Leer = new(0, 0, 0, 0);
}

/// <summary>
/// Hz.2c — Stammdaten-Dubletten (Kunden / Artikel) erkennen und zusammenführen.
/// </summary>
public sealed class StammdublettenService
{
    private readonly RechnungDbContext _db;

    public StammdublettenService(RechnungDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<StammDublettenPlan> ErstellePlanAsync(CancellationToken ct = default)
    {
        var kunden = await _db.Kunden.AsNoTracking().ToListAsync(ct);
        var artikel = await _db.Artikel.AsNoTracking().ToListAsync(ct);

        return new StammDublettenPlan(
            KundenStammExtraktion.ErstelleVorschlaege(kunden, 1),
            ArtikelStammExtraktion.ErstelleVorschlaege(artikel, 1));
    }

    public async Task<Kunde> KundenZusammenfuehrenAsync(
        ZusammenfuehrVorschlag<Kunde> vorschlag,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(vorschlag);
        // A merge needs at least two entries in the suggestion before any database access.
        if (vorschlag.Quellen.Count < 2)
        {
            throw new InvalidOperationException("Kunden-Zusammenführung braucht mindestens 2 Kunden.");
        }

        // Distinct means that a suggestion listing the same id twice, for example ids 7 and 7,
        // yields one id, loads one customer and fails the check below.
        var ids = vorschlag.Quellen.Select(k => k.Id).Distinct().ToList();
        var kunden = await _db.Kunden.Where(k => ids.Contains(k.Id)).ToListAsync(ct);
        // Also fails when records from the suggestion no longer exist in the database.
        if (kunden.Count < 2)
        {
            throw new InvalidOperationException("Kunden-Zusammenführung: nicht alle Dubletten gefunden.");
        }

        // The master is chosen by usage, so the customer that keeps its id is the one most
        // references already point to.
        var master = await BestimmeKundenMasterAsync(kunden, ct);
        var zuEntfernen = kunden.Where(k => k.Id != master.Id).ToList();

        foreach (var dublette in zuEntfernen)
        {
            // Dependents are repointed before the duplicates are removed, so nothing still
            // references a deleted customer when the changes are saved.
            await UebertrageKundeAufMasterAsync(master, dublette, ct);
        }

        // Removals and all repointed rows are persisted together in this one save.
        _db.Kunden.RemoveRange(zuEntfernen);
        await _db.SaveChangesAsync(ct);
        return master;
    }

    public async Task<Artikel> ArtikelZusammenfuehrenAsync(
        ZusammenfuehrVorschlag<Artikel> vorschlag,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(vorschlag);
        if (vorschlag.Quellen.Count < 2)
        {
            throw new InvalidOperationException("Artikel-Zusammenführung braucht mindestens 2 Artikel.");
        }

        var ids = vorschlag.Quellen.Select(a => a.Id).Distinct().ToList();
        var artikel = await _db.Artikel.Where(a => ids.Contains(a.Id)).ToListAsync(ct);
        if (artikel.Count < 2)
        {
            throw new InvalidOperationException("Artikel-Zusammenführung: nicht alle Dubletten gefunden.");
        }

        // Keeps the article whose Nummer sorts first, ignoring case; for example "A-10" beats
        // "a-2" because '1' precedes '2'. Equal numbers keep the first one loaded.
        var master = artikel.OrderBy(a => a.Nummer, StringComparer.OrdinalIgnoreCase).First();
        var zuEntfernen = artikel.Where(a => a.Id != master.Id).ToList();

        foreach (var dublette in zuEntfernen)
        {
            var positionen = await _db.Positionen.Where(p => p.ArtikelId == dublette.Id).ToListAsync(ct);
            foreach (var position in positionen)
            {
                position.ArtikelId = master.Id;
                // Flags ArtikelId as modified on the tracked entry so the save writes this column.
                _db.Entry(position).Property(p => p.ArtikelId).IsModified = true;
            }
        }

        _db.Artikel.RemoveRange(zuEntfernen);
        await _db.SaveChangesAsync(ct);
        return master;
    }

    /// <summary>
    /// Picks the candidate with the most invoices, breaking ties by more contacts; a full tie keeps
    /// the earlier candidate. Example: A(3 invoices, 1 contact), B(3, 2), C(5, 0) gives C; without
    /// C it gives B. Callers pass at least two candidates, so the result is never null.
    /// </summary>
    private async Task<Kunde> BestimmeKundenMasterAsync(IReadOnlyList<Kunde> kandidaten, CancellationToken ct)
    {
        var bester = (Kunde?)null;
        var besteRechnungen = -1;
        var besteKontakte = -1;

        foreach (var k in kandidaten)
        {
            // Invoices are counted with query filters ignored, so rows a global filter would hide
            // still count toward the choice; contacts are counted with filters applied.
            var rechnungen = await _db.Rechnungen
                .IgnoreQueryFilters()
                .CountAsync(r => r.KundeId == k.Id, ct);
            var kontakte = await _db.Kontakte.CountAsync(k2 => k2.KundeId == k.Id, ct);

            if (bester is null
                || rechnungen > besteRechnungen
                || (rechnungen == besteRechnungen && kontakte > besteKontakte))
            {
                bester = k;
                besteRechnungen = rechnungen;
                besteKontakte = kontakte;
            }
        }

        return bester!;
    }

    private async Task UebertrageKundeAufMasterAsync(Kunde master, Kunde dublette, CancellationToken ct)
    {
        // Query filters are ignored here too, so filtered invoices are repointed as well and do
        // not keep the removed customer's id.
        var rechnungen = await _db.Rechnungen
            .IgnoreQueryFilters()
            .Where(r => r.KundeId == dublette.Id)
            .ToListAsync(ct);
        foreach (var r in rechnungen)
        {
            r.KundeId = master.Id;
            _db.Entry(r).Property(x => x.KundeId).IsModified = true;
        }

        var kontakte = await _db.Kontakte.Where(k => k.KundeId == dublette.Id).ToListAsync(ct);
        foreach (var k in kontakte)
        {
            k.KundeId = master.Id;
            _db.Entry(k).Property(x => x.KundeId).IsModified = true;
        }

        // Copies the address only when the master has an address with a blank street and the
        // duplicate has one with a filled street; a master with no address at all is left as is.
        if (master.Postadresse is { } masterPost && string.IsNullOrWhiteSpace(masterPost.Strasse)
            && dublette.Postadresse is { } dubPost && !string.IsNullOrWhiteSpace(dubPost.Strasse))
        {
            master.Postadresse = KopiereAdresse(dubPost);
        }

        // These blocks fill only empty master fields; values the master already has are never
        // overwritten.
        if (master.Steuerangaben is null && dublette.Steuerangaben is not null)
        {
            master.Steuerangaben = dublette.Steuerangaben;
        }

        if (master.Bankverbindung is null && dublette.Bankverbindung is not null)
        {
            master.Bankverbindung = dublette.Bankverbindung;
        }

        if (master.AnsprechpartnerId is null && dublette.AnsprechpartnerId is not null)
        {
            master.AnsprechpartnerId = dublette.AnsprechpartnerId;
        }
    }

    /// <summary>
    /// Builds a new address instance and turns null parts into empty strings; Land is taken
    /// unchanged.
    /// </summary>
    private static Adresse KopiereAdresse(Adresse quelle) => new()
    {
        Strasse = quelle.Strasse ?? string.Empty,
        Hausnummer = quelle.Hausnummer ?? string.Empty,
        Plz = quelle.Plz ?? string.Empty,
        Ort = quelle.Ort ?? string.Empty,
        Land = quelle.Land
    };
}

public sealed record StammDublettenPlan(
    IReadOnlyList<ZusammenfuehrVorschlag<Kunde>> Kunden,
    IReadOnlyList<ZusammenfuehrVorschlag<Artikel>> Artikel)
{
    /// <summary>
    /// True as soon as either list holds a suggestion.
    /// </summary>
    public bool HatInhalt => Kunden.Count > 0 || Artikel.Count > 0;
}
