/*
 * Reads and writes Konto rows through the EF Core context, and lists the Zahlung rows booked on
 * one account. Every query that returns accounts runs untracked, and each Konto it yields is
 * passed through EnsureErlaubteZahlungsarten before leaving the service; create and update call it
 * before saving. Create and update detach the saved entity so that the context does not keep it
 * tracked between calls.
 */
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

public sealed class KontoService : IKontoService
{
    private readonly RechnungDbContext _db;

    public KontoService(RechnungDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Descending order on a bool puts true first, so the order is active accounts, then within
    /// each group the incoming default, then alphabetical Bezeichnung. For example, an active A, an
    /// active default B and an inactive C come back as B, A, C.
    /// </summary>
    public async Task<IReadOnlyList<Konto>> GetAllAsync(CancellationToken ct = default)
    {
        var items = await _db.Konten.AsNoTracking()
            .OrderByDescending(k => k.IstAktiv)
            .ThenByDescending(k => k.IstStandardFuerEingang)
            .ThenBy(k => k.Bezeichnung)
            .ToListAsync(ct);

        foreach (var item in items)
            item.EnsureErlaubteZahlungsarten();

        return items;
    }

    /// <summary>
    /// This uses the same ordering as GetAllAsync but drops inactive accounts in the query.
    /// </summary>
    public async Task<IReadOnlyList<Konto>> GetAllActiveAsync(CancellationToken ct = default)
    {
        var items = await _db.Konten.AsNoTracking()
            .Where(k => k.IstAktiv)
            .OrderByDescending(k => k.IstStandardFuerEingang)
            .ThenBy(k => k.Bezeichnung)
            .ToListAsync(ct);

        foreach (var item in items)
            item.EnsureErlaubteZahlungsarten();

        return items;
    }

    /// <summary>
    /// The result is the first active account under that ordering. That is the flagged incoming
    /// default if an active one exists, otherwise the alphabetically first active account. If
    /// several are flagged, the alphabetically first one wins. The result is null when no account
    /// is active.
    /// </summary>
    public async Task<Konto?> GetDefaultAsync(CancellationToken ct = default)
    {
        var item = await _db.Konten.AsNoTracking()
            .Where(k => k.IstAktiv)
            .OrderByDescending(k => k.IstStandardFuerEingang)
            .ThenBy(k => k.Bezeichnung)
            .FirstOrDefaultAsync(ct);

        item?.EnsureErlaubteZahlungsarten();

        return item;
    }

    public async Task<Konto?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        // The result is null for an unknown id, so EnsureErlaubteZahlungsarten is skipped.
        var item = await _db.Konten.AsNoTracking().FirstOrDefaultAsync(k => k.Id == id, ct);
        item?.EnsureErlaubteZahlungsarten();
        return item;
    }

    public async Task<Konto> CreateAsync(Konto konto, CancellationToken ct = default)
    {
        konto.EnsureErlaubteZahlungsarten();
        _db.Konten.Add(konto);
        await _db.SaveChangesAsync(ct);
        _db.Entry(konto).State = EntityState.Detached; // der Editor speichert später eine Kopie mit demselben Schlüssel
        return konto;
    }

    public async Task<Konto> UpdateAsync(Konto konto, CancellationToken ct = default)
    {
        konto.EnsureErlaubteZahlungsarten();
        // Update marks the whole entity as modified, so every column is written, not only the ones
        // that changed.
        _db.Konten.Update(konto);
        await _db.SaveChangesAsync(ct);
        // The entity is detached for the same reason as in CreateAsync.
        _db.Entry(konto).State = EntityState.Detached;
        return konto;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // The account is loaded with tracking, unlike the read methods, so Remove acts on the
        // instance the context already holds. An unknown id returns silently without saving.
        var konto = await _db.Konten.FirstOrDefaultAsync(k => k.Id == id, ct);
        if (konto is null)
            return;

        _db.Konten.Remove(konto);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Zahlung>> GetBewegungenAsync(Guid kontoId, CancellationToken ct = default)
    {
        // Sorting by Id after Datum gives payments on the same day a stable order between calls.
        return await _db.Zahlungen.AsNoTracking()
            .Where(z => z.KontoId == kontoId)
            .OrderBy(z => z.Datum)
            .ThenBy(z => z.Id)
            .ToListAsync(ct);
    }
}
