/*
 * Implements the customer service on the Entity Framework context. Reads come in three forms: the
 * tracked Kunden set, an untracked list query filtered and sorted through Gridify, and an
 * untracked single query that loads Kontakte as a split query. The Ansprechpartner reference
 * points at a contact row, so create and update first save the customer without it and set it in a
 * second SaveChanges once the contacts exist. Delete and contact removal clear that reference
 * before the contact rows go. All methods share one context, so entities one call tracks stay
 * tracked for later calls on the same service.
 */
using Gridify;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services.Gridify;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;

namespace PersonalRechnung.Services;

public class KundenDbService : IKundenService
{
    /// <summary>
    /// One context per service instance, so tracked entities and pending changes carry over between
    /// calls.
    /// </summary>
    private readonly RechnungDbContext _db;

    public KundenDbService(RechnungDbContext dbContext) { _db = dbContext; }

    /// <summary>
    /// Returns the tracked set as an unexecuted query, which callers can compose further before it
    /// runs.
    /// </summary>
    public IQueryable<Kunde> GetAllKunden() => _db.Kunden;

    public async Task<List<Kunde>> GetAllKundenAsync()
    {
        return await _db.Kunden.ToListAsync();
    }

    /// <summary>
    /// The count runs on the filtered query before ordering and paging, so TotalCount covers every
    /// match and not just the page. PageNumber is 1-based: page 3 with size 20 skips 40 rows and
    /// takes rows 41 to 60.
    /// </summary>
    public async Task<PagedResult<Kunde>> GetPagedAsync(QueryOptions options, CancellationToken ct = default)
    {
        GridifyQuery gm = BuildGridifyQuery(options);

        IQueryable<Kunde> query = ListenQuery().ApplyFiltering(gm, KundeGridifyMapper.Mapper);

        Stopwatch sw = Stopwatch.StartNew();
        int total = await query.CountAsync(ct);
        List<Kunde> items = await query.ApplyOrdering(gm, KundeGridifyMapper.Mapper)
            .Skip((options.PageNumber - 1) * options.PageSize)
            .Take(options.PageSize)
            .ToListAsync(ct);
        return new PagedResult<Kunde>
        {
            Items = items,
            TotalCount = total,
            PageNumber = options.PageNumber,
            PageSize = options.PageSize
        };
    }

    /// <summary>
    /// Uses the same filter and sort as the paged variant, but without Skip/Take, so it returns
    /// every match.
    /// </summary>
    public async Task<IReadOnlyList<Kunde>> GetAllAsync(QueryOptions options, CancellationToken ct = default)
    {
        GridifyQuery gm = BuildGridifyQuery(options);
        return await ListenQuery()
            .ApplyFiltering(gm, KundeGridifyMapper.Mapper)
            .ApplyOrdering(gm, KundeGridifyMapper.Mapper)
            .ToListAsync(ct);
    }

    /// <summary>Listenabfrage ohne Tracking und ohne Navigationen.</summary>
    private IQueryable<Kunde> ListenQuery() => _db.Kunden.AsNoTracking();

    /// <summary>Kunden mit ihren Kontakten, ohne Tracking, als Split-Query geladen.</summary>
    private IQueryable<Kunde> EinzelQuery() => _db.Kunden.AsNoTracking().Include(x => x.Kontakte).AsSplitQuery();

    /// <summary>Kunde mit Kontakten für das Bearbeitungsformular.</summary>
    public async Task<Kunde?> GetForEditAsync(Guid kundeId, CancellationToken ct = default)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Returns null when no customer has this id.
        return await EinzelQuery().FirstOrDefaultAsync(k => k.Id == kundeId, ct);
    }

    /// <summary>Alle Kunden für den Beleg-Editor – AsNoTracking + SplitQuery für die Kontakte.</summary>
    public async Task<IReadOnlyList<Kunde>> GetAllFuerBelegeAsync(CancellationToken ct = default)
    {
        return await EinzelQuery().OrderBy(k => k.Name).ToListAsync(ct);
    }

    public async Task<string> GetNextKundennummerAsync(CancellationToken ct = default)
    {
        int jahr = DateTime.Now.Year;
        // Loads every customer number, whatever its year, and Nummernformat picks the next free
        // number for prefix "K" and the current year from the local clock.
        List<string> nummern = await _db.Kunden.AsNoTracking().Select(k => k.Kundennummer).ToListAsync(ct);
        int naechste = Nummernformat.NaechsteNummer(nummern, "K", jahr);
        return Nummernformat.Baue("K", jahr, naechste);
    }

    /// <summary>Prüft, ob die Kundennummer bei einem anderen Kunden bereits vergeben ist
    /// (ohne Beachtung der Groß-/Kleinschreibung).</summary>
    public async Task<bool> KundennummerExistsAsync(string kundennummer, Guid? ignoreKundeId, CancellationToken ct = default)
    {
        // A null number is treated as empty, and a blank number reports false without querying.
        string nummer = (kundennummer ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(nummer)) return false;
        List<string> nummern = await _db.Kunden.Where(k => k.Id != (ignoreKundeId ?? Guid.Empty)).Select(k => k.Kundennummer).ToListAsync(ct);
        // The numbers of the other customers are compared in memory, trimmed and case-insensitive,
        // so " abc " counts as a duplicate of "ABC".
        return nummern.Any(n => string.Equals(n?.Trim(), nummer, StringComparison.OrdinalIgnoreCase));
    }

    private static GridifyQuery BuildGridifyQuery(QueryOptions options)
    {
        // Suche über Name, Kundennummer, E-Mail und Ort.
        string suche = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : Regex.Replace(options.SearchText, @"([(),|\\]|\/i)", @"\$1");
        // ORs four contains-conditions, so a customer matches if any of the four fields contains
        // the text. Blank search leaves Filter empty.
        string filter = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : $"name=*{suche}|kundennummer=*{suche}|email=*{suche}|ort=*{suche}";
        // Without SortBy the list sorts by name ascending and SortDesc is ignored. SortBy "ort"
        // with SortDesc true gives "ort desc".
        string orderBy = string.IsNullOrWhiteSpace(options.SortBy)
            ? "name"
            : options.SortDesc ? options.SortBy + " desc" : options.SortBy;
        return new GridifyQuery { Filter = filter, OrderBy = orderBy };
    }

    public async Task DeleteAsync(Guid kundeId, CancellationToken ct = default)
    {
        Kunde? entity = await _db.Kunden.FirstOrDefaultAsync(x => x.Id == kundeId, ct);
        // An unknown id is a silent no-op.
        if (entity is null) return;
        // The reference is cleared and saved first so the customer no longer points at a contact
        // that the next save deletes.
        if (entity.AnsprechpartnerId is not null)
        {
            entity.AnsprechpartnerId = null;
            entity.Ansprechpartner = null;
            await _db.SaveChangesAsync(ct);
        }
        // Kontakte gehören dem Kunden und werden mit gelöscht.
        List<Kontakt> kontakteDesKunden = await _db.Kontakte.Where(k => k.KundeId == kundeId).ToListAsync(ct);
        // Contacts and customer are removed in one final SaveChanges.
        if (kontakteDesKunden.Count > 0) _db.Kontakte.RemoveRange(kontakteDesKunden);
        _db.Kunden.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> AnzahlRechnungenAsync(Guid kundeId, CancellationToken ct = default)
    {
        // Counts on the database side without loading invoices.
        return await _db.Rechnungen.CountAsync(r => r.KundeId == kundeId, ct);
    }

    public async Task<Kunde?> GetKundeByIdAsync(Guid id)
    {
        // FindAsync returns an instance the context already tracks without querying, otherwise it
        // loads and tracks the row.
        return await _db.Kunden.FindAsync(id);
    }

    public async Task<Kunde> CreateAsync(Kunde kunde, CancellationToken ct = default)
    {
        if (kunde is null) throw new ArgumentNullException(nameof(kunde));
        // Ansprechpartner hängt an einem Kontakt — der kann erst nach dem ersten Speichern der Kontakte
        // Id erhalten. Den Bezug beim Anlegen also noch nicht mitspeichern (Fremdschlüsselregel sonst verletzt).
        Kontakt? ansprechpartnerVormerkung = kunde.Ansprechpartner;
        Guid? ansprechpartnerIdVormerkung = kunde.AnsprechpartnerId;
        if (ansprechpartnerVormerkung is not null || ansprechpartnerIdVormerkung is not null)
        {
            kunde.Ansprechpartner = null;
            kunde.AnsprechpartnerId = null;
        }
        _db.Kunden.Add(kunde);
        await _db.SaveChangesAsync(ct);
        // The contact object's Id wins over the stored id. A new contact that is also in Kontakte
        // is inserted with the customer by the first save, so its Id is available here.
        Guid? kontaktId = ansprechpartnerVormerkung?.Id ?? ansprechpartnerIdVormerkung;
        if (kontaktId.HasValue)
        {
            kunde.AnsprechpartnerId = kontaktId.Value;
            // With only an id given, the navigation is looked up among the customer's contacts and
            // stays null if none matches.
            kunde.Ansprechpartner = ansprechpartnerVormerkung ?? kunde.Kontakte.FirstOrDefault(k => k.Id == kontaktId.Value);
            // Marking the property modified ensures the second save writes the foreign key.
            _db.Entry(kunde).Property(x => x.AnsprechpartnerId).IsModified = true;
            await _db.SaveChangesAsync(ct);
        }
        return kunde;
    }

    public async Task AddKundeAsync(Kunde kunde, CancellationToken ct = default)
    {
        // Delegates to CreateAsync, including its two-step Ansprechpartner handling.
        await CreateAsync(kunde, ct);
    }

    public async Task UpdateKundeAsync(Kunde kunde)
    {
        Kunde? vorhanden = await _db.Kunden.FindAsync(kunde.Id);
        // A missing customer is a silent no-op.
        if (vorhanden is null) return;
        // A different tracked instance with the same key would make Update fail, so it is detached
        // first. Contacts are not synchronised here, unlike UpdateAsync.
        if (!ReferenceEquals(vorhanden, kunde)) _db.Entry(vorhanden).State = EntityState.Detached;
        _db.Kunden.Update(kunde);
        await _db.SaveChangesAsync();
    }

    public async Task<Kunde> UpdateAsync(Kunde kunde, CancellationToken ct = default)
    {
        if (kunde is null) throw new ArgumentNullException(nameof(kunde));
        // Ein bereits verfolgter, anderer Eintrag mit derselben Id würde mit Update kollidieren — lösen.
        EntityEntry<Kunde>? vorbestehendeEntry = _db.ChangeTracker.Entries<Kunde>().FirstOrDefault(e => e.Entity.Id == kunde.Id && !ReferenceEquals(e.Entity, kunde));
        if (vorbestehendeEntry is not null) vorbestehendeEntry.State = EntityState.Detached;
        // Erst ansprechpartnerfrei speichern: ein als Ansprechpartner vorgesehener Kontakt kann neu
        // angelegt worden sein und existiert als Zeile damit erst nach diesem Speichern (FK-Regel).
        Kontakt? ansprechpartnerVormerkung = kunde.Ansprechpartner;
        Guid? ansprechpartnerIdVormerkung = kunde.AnsprechpartnerId;
        kunde.Ansprechpartner = null;
        kunde.AnsprechpartnerId = null;
        // Kontakte, die in der Datenbank am Kunden hängen, aber nicht mehr mitgegeben wurden, werden gelöscht.
        List<Guid> vorhandeneKontaktIds = await _db.Kontakte.Where(k => k.KundeId == kunde.Id).Select(k => k.Id).ToListAsync(ct);
        HashSet<Guid> incomingKontaktIds = kunde.Kontakte.Select(k => k.Id).ToHashSet();
        // Example: the database has contacts A and B and the caller sends B and C, so A is
        // deleted.
        List<Guid> kontaktIdsToDelete = vorhandeneKontaktIds.Where(id => !incomingKontaktIds.Contains(id)).ToList();
        if (kontaktIdsToDelete.Count > 0)
        {
            List<Kontakt> toDelete = await _db.Kontakte.Where(k => kontaktIdsToDelete.Contains(k.Id)).ToListAsync(ct);
            _db.Kontakte.RemoveRange(toDelete);
        }

        // Every incoming contact is bound to this customer, including newly added ones.
        foreach (Kontakt kontakt in kunde.Kontakte)
            kontakt.KundeId = kunde.Id;
        _db.Kunden.Update(kunde);
        // Update treats entities with a set key as existing, so states are corrected: known ids
        // become Modified and others, like C in the example, become Added.
        foreach (Kontakt kontakt in kunde.Kontakte)
            _db.Entry(kontakt).State = vorhandeneKontaktIds.Contains(kontakt.Id) ? EntityState.Modified : EntityState.Added;
        await _db.SaveChangesAsync(ct);
        // Same deferred Ansprechpartner step as in CreateAsync, run after the contacts are saved.
        Guid? kontaktId = ansprechpartnerVormerkung?.Id ?? ansprechpartnerIdVormerkung;
        if (kontaktId.HasValue)
        {
            kunde.AnsprechpartnerId = kontaktId.Value;
            kunde.Ansprechpartner = ansprechpartnerVormerkung ?? kunde.Kontakte.FirstOrDefault(k => k.Id == kontaktId.Value);
            _db.Entry(kunde).Property(x => x.AnsprechpartnerId).IsModified = true;
            await _db.SaveChangesAsync(ct);
        }
        return kunde;
    }

    public async Task<Kunde> SaveCustomerAsync(Kunde kunde, CancellationToken ct = default)
    {
        if (kunde is null) throw new ArgumentNullException(nameof(kunde));
        // An empty Id or an id with no row leads to CreateAsync, otherwise to UpdateAsync.
        bool istUpdate = kunde.Id != Guid.Empty && await _db.Kunden.AsNoTracking().AnyAsync(k => k.Id == kunde.Id, ct);
        return istUpdate ? await UpdateAsync(kunde, ct) : await CreateAsync(kunde, ct);
    }

    /// <summary>Neuen Kontakt zum Kunden anlegen.</summary>
    public async Task<Kontakt> AddKontaktAsync(Guid kundeId, Kontakt kontakt, CancellationToken ct = default)
    {
        if (kontakt is null) throw new ArgumentNullException(nameof(kontakt));

        kontakt.KundeId = kundeId;
        // Nur den Fremdschlüssel speichern; die Navigation lösen, damit der Kunde nicht mit eingefügt wird.
        kontakt.Kunde = null!;
        _db.Kontakte.Add(kontakt);
        // After saving, the returned contact carries its stored key and is tracked by the context.
        await _db.SaveChangesAsync(ct);
        return kontakt;
    }

    // Ansprechpartner am Kunden setzen, ohne den ganzen Kunden-Eintrag speichern zu müssen.
    public async Task SetAnsprechpartnerAsync(Guid kundeId, Guid? kontaktId, CancellationToken ct = default)
    {
        // An unknown customer throws with the localized not-found text.
        Kunde kunde = await _db.Kunden.FirstOrDefaultAsync(k => k.Id == kundeId, ct)
            ?? throw new InvalidOperationException(AppText.Get("Kunde_Error_NotFound"));
        // A null kontaktId removes the Ansprechpartner.
        kunde.AnsprechpartnerId = kontaktId;
        // Navigation zurücksetzen, damit sie die gesetzte AnsprechpartnerId nicht überschreibt.
        kunde.Ansprechpartner = null;
        _db.Entry(kunde).Property(x => x.AnsprechpartnerId).IsModified = true;
        await _db.SaveChangesAsync(ct);
    }

    // Kunden-eigenen Kontakt bearbeiten; nur Kontakte dieses Kunden werden geändert.
    public async Task<Kontakt> UpdateKontaktAsync(Guid kundeId, Kontakt kontakt, CancellationToken ct = default)
    {
        // Filtering on both ids stops a caller from changing another customer's contact through
        // this method.
        Kontakt entity = await _db.Kontakte.FirstOrDefaultAsync(k => k.Id == kontakt.Id && k.KundeId == kundeId, ct)
            ?? throw new InvalidOperationException("Der Kontakt gehört nicht zu diesem Kunden und wurde nicht geändert.");

        // The tracked entity takes over the passed values and is saved. The returned object is the
        // tracked one, not the argument.
        entity.Uebernehme(kontakt);
        await _db.SaveChangesAsync(ct);
        return entity;
    }

    public async Task RemoveKontaktAsync(Guid kundeId, Guid kontaktId, CancellationToken ct = default)
    {
        // A contact that is unknown or belongs to another customer is a silent no-op.
        Kontakt? entity = await _db.Kontakte.FirstOrDefaultAsync(k => k.Id == kontaktId && k.KundeId == kundeId, ct);
        if (entity is null) return;
        // Ist der Kontakt noch Ansprechpartner des Kunden, den Verweis zurücksetzen.
        Kunde? kunde = await _db.Kunden.FirstOrDefaultAsync(k => k.Id == kundeId, ct);
        // If the contact is still the Ansprechpartner, the reference is cleared and saved before
        // the contact is removed in a second save.
        if (kunde is not null && kunde.AnsprechpartnerId == kontaktId)
        {
            kunde.AnsprechpartnerId = null;
            kunde.Ansprechpartner = null;
            await _db.SaveChangesAsync(ct);
        }
        _db.Kontakte.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }
}
