/*
 * Builds the next "K" customer number for the current year from every Kundennummer stored in the
 * database, also keeping an in-memory counter per instance.
 */
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

public sealed class KundenNummerService
{
    private readonly RechnungDbContext _db;

    private int _jahr;
    private int _zuletztVergeben;

    public KundenNummerService(RechnungDbContext db)
    {
        _db = db;
    }

    public async Task<string> GetNextKundenNummerAsync()
    {
        var jahr = DateTime.Now.Year;
        // When the year changes, the in-memory counter starts again from zero.
        if (_jahr != jahr)
        {
            _jahr = jahr;
            _zuletztVergeben = 0;
        }

        var vorhandene = await _db.Kunden.AsNoTracking().Select(k => k.Kundennummer).ToListAsync();
        var aktuell = Nummernformat.NaechsteNummer(vorhandene, "K", jahr);
        // The counter keeps numbers unique for numbers that are handed out but not saved yet.
        // Example: if the stored numbers give 5 and this instance last gave out 5, next is 6.
        var next = Math.Max(aktuell, _zuletztVergeben + 1);
        _zuletztVergeben = next;
        return Nummernformat.Baue("K", jahr, next);
    }
}
