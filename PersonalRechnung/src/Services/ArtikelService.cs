/*
 * Data access for articles on the Entity Framework context. Reads are untracked, and the paged
 * read uses Gridify filtering and ordering built from the search and sort options. Updates first
 * detach any other tracked instance with the same Id. Number uniqueness is checked in memory,
 * ignoring case and outer spaces, and new numbers come from the shared number format for the
 * current year.
 */
using Gridify;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services.Gridify;
using PersonalRechnung.Data;
using PersonalRechnung.Models;

namespace PersonalRechnung.Services;

public class ArtikelService : IArtikelService
{
    private readonly RechnungDbContext _db;

    public ArtikelService(RechnungDbContext dbContext) { _db = dbContext; }

    /// <summary>
    /// Pages are 1-based: page 3 with size 20 skips 40 rows; the total is counted after filtering
    /// and before paging.
    /// </summary>
    public async Task<PagedResult<Artikel>> GetPagedAsync(QueryOptions options, CancellationToken ct = default)
    {
        GridifyQuery gm = BuildGridifyQuery(options);

        IQueryable<Artikel> query = _db.Artikel.AsNoTracking().ApplyFiltering(gm, ArtikelGridifyMapper.Mapper);

        int total = await query.CountAsync(ct);
        List<Artikel> items = await query.ApplyOrdering(gm, ArtikelGridifyMapper.Mapper)
            .Skip((options.PageNumber - 1) * options.PageSize)
            .Take(options.PageSize)
            .ToListAsync(ct);
        return new PagedResult<Artikel>
        {
            Items = items,
            TotalCount = total,
            PageNumber = options.PageNumber,
            PageSize = options.PageSize
        };
    }

    public async Task<IReadOnlyList<Artikel>> GetAllAsync(CancellationToken ct = default)
    {
        return await _db.Artikel.AsNoTracking().OrderBy(a => a.Nummer).ToListAsync(ct);
    }

    public async Task<Artikel?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _db.Artikel.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    /// <summary>
    /// Each character ( ) , | \ and the sequence "/i" get a backslash, so search text such as "a|b"
    /// becomes "a\|b" and is matched literally instead of being read as Gridify syntax.
    /// </summary>
    private static GridifyQuery BuildGridifyQuery(QueryOptions options)
    {
        // Suche über Nummer, Bezeichnung und Einheit.
        string suche = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : Regex.Replace(options.SearchText, @"([(),|\\]|\/i)", @"\$1");
        // "=*" is Gridify's contains operator and "|" joins the three conditions with OR.
        string filter = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : $"nummer=*{suche}|bezeichnung=*{suche}|einheit=*{suche}";
        // Without a sort field the list is ordered by number ascending; SortDesc only takes effect
        // together with a sort field.
        string orderBy = string.IsNullOrWhiteSpace(options.SortBy)
            ? "nummer"
            : options.SortDesc ? options.SortBy + " desc" : options.SortBy;
        return new GridifyQuery { Filter = filter, OrderBy = orderBy };
    }

    public async Task<Artikel> CreateAsync(Artikel artikel, CancellationToken ct = default)
    {
        if (artikel is null) throw new ArgumentNullException(nameof(artikel));
        _db.Artikel.Add(artikel);
        await _db.SaveChangesAsync(ct);
        return artikel;
    }

    public async Task<Artikel> UpdateAsync(Artikel artikel, CancellationToken ct = default)
    {
        if (artikel is null) throw new ArgumentNullException(nameof(artikel));
        // Ein bereits verfolgter, anderer Eintrag mit derselben Id würde mit Update kollidieren — lösen.
        EntityEntry<Artikel>? vorbestehendeEntry = _db.ChangeTracker.Entries<Artikel>().FirstOrDefault(e => e.Entity.Id == artikel.Id && !ReferenceEquals(e.Entity, artikel));
        if (vorbestehendeEntry is not null) vorbestehendeEntry.State = EntityState.Detached;
        // Update marks every property as modified and writes the whole article.
        _db.Artikel.Update(artikel);
        await _db.SaveChangesAsync(ct);
        return artikel;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Loaded with tracking so it can be removed; an unknown id is a no-op.
        Artikel? entity = await _db.Artikel.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (entity is null) return;
        _db.Artikel.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> AnzahlPositionenAsync(Guid artikelId, CancellationToken ct = default)
    {
        // Number of invoice items that reference this article.
        return await _db.Positionen.CountAsync(p => p.ArtikelId == artikelId, ct);
    }

    /// <summary>Prüft, ob die Artikelnummer bei einem anderen Artikel bereits vergeben ist
    /// (ohne Beachtung der Groß-/Kleinschreibung).</summary>
    public async Task<bool> ArtikelNummerExistsAsync(string nummer, Guid? ignoreId = null, CancellationToken ct = default)
    {
        string gesucht = (nummer ?? string.Empty).Trim();
        // A blank number never counts as taken.
        if (string.IsNullOrWhiteSpace(gesucht)) return false;
        // A null ignoreId excludes Guid.Empty; all other numbers are loaded and compared in
        // memory, so " a-1 " matches "A-1".
        List<string> nummern = await _db.Artikel.Where(a => a.Id != (ignoreId ?? Guid.Empty)).Select(a => a.Nummer).ToListAsync(ct);
        return nummern.Any(n => string.Equals(n?.Trim(), gesucht, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string> GetNextArtikelnummerAsync(CancellationToken ct = default)
    {
        // The local current year goes into the generated number.
        int jahr = DateTime.Now.Year;
        List<string> nummern = await _db.Artikel.AsNoTracking().Select(a => a.Nummer).ToListAsync(ct);
        int naechste = Nummernformat.NaechsteNummer(nummern, Nummernformat.Artikel, jahr);
        return Nummernformat.Baue(Nummernformat.Artikel, jahr, naechste);
    }
}
