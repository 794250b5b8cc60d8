/*
 * Reads, pages, creates, updates and deletes invoices and records incoming payments against them,
 * all through one injected EF Core context. The saldo service supplies open and paid amounts, and
 * BerechneStatus turns them into an effective status that every list, total and payment booking
 * relies on. Status lists first narrow candidates in the database and then decide the final status
 * in memory with BerechneStatus. Payment booking checks the whole request against freshly loaded
 * invoices, adds the allocations, runs DetectChanges and recalculates each affected invoice before
 * one SaveChanges. Creating and updating an invoice first binds it to an anchor customer and then
 * freezes its totals.
 */
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services.Gridify;
using Gridify;
using System.Text.RegularExpressions;

namespace PersonalRechnung.Services;

public class RechnungService : IRechnungService
{
    /// <summary>
    /// Shared by every query and write in this class; methods that call each other (for example
    /// ZahlungKorrigierenAsync) therefore work on the same change tracker and transaction.
    /// </summary>
    private readonly RechnungDbContext _db;
    /// <summary>
    /// Source of open amount, amount already paid and the full-payment test; BerechneStatus and
    /// every payment check depend on it.
    /// </summary>
    private readonly IRechnungsSaldoService _saldoService;

    public RechnungService(RechnungDbContext db, IRechnungsSaldoService saldoService)
    {
        _db = db;
        _saldoService = saldoService;
    }

    public async Task<IReadOnlyList<Rechnung>> GetAllAsync(CancellationToken ct = default)
    {
        // Untracked full load with customer, positions and payment allocations, so callers can
        // compute balances without lazy loading.
        var result = await _db.Rechnungen
            .AsNoTracking()
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .ToListAsync(ct);
        return result;
    }

    /// <summary>
    /// Schlanke Liste fuer Kennzahlen-Seite — ohne Zahlungs-Include.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> GetAlleFuerKennzahlenAsync(CancellationToken ct = default)
    {
        // Leaves out ZahlungsZuordnungen, so saldo calculations on these results see no payments
        // and must not be used for payment status.
        var result = await _db.Rechnungen
            .AsNoTracking()
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .ToListAsync(ct);
        return result;
    }

    public async Task<PagedResult<Rechnung>> GetPagedAsync(QueryOptions options, CancellationToken ct = default)
    {
        // Turns search text and sort options into Gridify filter and ordering strings; the mapper
        // translates field names such as kundenname into entity properties.
        var gridify = BuildGridifyQuery(options);
        var filtered = BaseQuery().ApplyFiltering(gridify, RechnungGridifyMapper.Mapper);

        // Counted after filtering but before ordering and paging, so TotalCount is the number of
        // all matches, not the page size.
        var total = await filtered.CountAsync(ct);
        // Page numbers start at 1, for example page 3 with size 25 skips 50 rows and takes 25;
        // page 0 would give a negative Skip.
        var items = await filtered
            .ApplyOrdering(gridify, RechnungGridifyMapper.Mapper)
            .Skip((options.PageNumber - 1) * options.PageSize)
            .Take(options.PageSize)
            .ToListAsync(ct);

        return new PagedResult<Rechnung>
        {
            Items = items,
            TotalCount = total,
            PageNumber = options.PageNumber,
            PageSize = options.PageSize
        };
    }

    /// <summary>
    /// Common untracked query with the three includes that BerechneStatus and the saldo service
    /// need; paging, status lists and matching all start here.
    /// </summary>
    private IQueryable<Rechnung> BaseQuery() =>
        _db.Rechnungen.AsNoTracking()
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen);

    /// <summary>
    /// Builds a Gridify query that searches by substring in invoice number, customer name or
    /// reference, combined with OR.
    /// </summary>
    private GridifyQuery BuildGridifyQuery(QueryOptions options)
    {
        // Puts a backslash before '(', ')', ',', '|', '\' and the sequence "/i", so user text is
        // read as a literal value and not as Gridify syntax; for example "A|B" becomes "A\|B".
        string suche = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : Regex.Replace(options.SearchText, @"([(),|\\]|\/i)", @"\$1");
        // The three =* conditions are joined by |, so a match in any one field is enough.
        var filter = string.IsNullOrWhiteSpace(options.SearchText)
            ? string.Empty
            : $"rechnungsnummer=*{suche}|kundenname=*{suche}|referenz=*{suche}";

        // Sorts by datum ascending when no sort field is given; otherwise " desc" is appended to
        // the given field name, which Gridify must know through the mapper.
        var orderBy = string.IsNullOrWhiteSpace(options.SortBy)
            ? "datum"
            : options.SortDesc
                ? $"{options.SortBy} desc"
                : options.SortBy;

        return new GridifyQuery { Filter = filter, OrderBy = orderBy };
    }

    /// <summary>
    /// Untracked load by primary key with positions and allocations only; the customer and
    /// addresses are not loaded here.
    /// </summary>
    public Task<Rechnung?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.Rechnungen
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == id, ct);

    /// <summary>
    /// Laedt eine Rechnung anhand ihrer Nummer. Suchwert wird getrimmt und
    /// Gross-/Klein-Schreibung ignoriert. Adressen werden eager geladen,
    /// damit der PDF-Generator ohne zusaetzliche Roundtrips arbeiten kann.
    /// </summary>
    public async Task<Rechnung?> GetByRechnungsnummerAsync(string rechnungsnummer, CancellationToken ct = default)
    {
        // A null or blank number gives null at once, without a database query.
        var term = rechnungsnummer?.Trim();
        if (string.IsNullOrWhiteSpace(term))
        {
            return null;
        }
        // Both sides are lowered before comparing, so "r-2024-7" finds "R-2024-7"; FirstOrDefault
        // picks one hit if several differ only in case.
        return await _db.Rechnungen
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .Include(r => r.Kunde)
            .Include(r => r.Rechnungsadresse)
            .Include(r => r.Lieferadresse)
            .AsNoTracking()
            .FirstOrDefaultAsync(
                r => r.Rechnungsnummer.ToLower() == term.ToLower(),
                ct);
    }

    /// <summary>
    /// Rechnungsnummern fuer AutoCompleteBox — deutlich leichter als GetAllAsync,
    /// weil nur Strings geladen werden.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRechnungsnummerVorschlaegeAsync(
        string? suchtext,
        int max = 20,
        CancellationToken ct = default)
    {
        // Null search text becomes empty, so all numbers are suggested.
        var term = suchtext?.Trim() ?? string.Empty;
        // Keeps the limit between 1 and 100: max 0 gives 1, max 500 gives 100.
        var limit = Math.Max(1, Math.Min(max, 100));
        // Projects to the number string alone, so no entities are loaded or tracked.
        IQueryable<string> query = _db.Rechnungen.AsNoTracking()
            .Select(r => r.Rechnungsnummer)
            .Where(nr => !string.IsNullOrWhiteSpace(nr));

        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(nr => nr.Contains(term));
        }

        // Descending string order, so "R-2024-9" comes before "R-2024-10".
        return await query
            .OrderByDescending(nr => nr)
            .Take(limit)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Gives the invoice a number when it has none, binds it to an anchor customer, freezes its
    /// totals and saves it as a new row.
    /// </summary>
    public async Task<Rechnung> CreateAsync(Rechnung Rechnung, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(Rechnung.Rechnungsnummer))
        {
            // A preset LfdNummer greater than 0 is kept; otherwise the highest stored LfdNummer
            // plus 1 is used, or 1 when the table is empty, for example 41 becomes 42.
            var nextLfd = Rechnung.LfdNummer > 0
                ? Rechnung.LfdNummer
                : (await _db.Rechnungen.AnyAsync(ct)
                    ? await _db.Rechnungen.MaxAsync(r => r.LfdNummer, ct)
                    : 0) + 1;
            // LfdNummer is kept in step with the number suffix on every try of the loop.
            Rechnung.LfdNummer = nextLfd;
            // Pruefung gegen doppelte Nummern, bis eine freie Nummer gefunden wird.
            var nr = $"R-{DateTime.Now.Year}-{nextLfd}";
            // Counts up from the first candidate until no invoice has that number, for example
            // R-{year}-42 in use gives R-{year}-43; the year is the current local year, not the
            // invoice date.
            while (await _db.Rechnungen.AnyAsync(r => r.Rechnungsnummer == nr, ct))
            {
                nextLfd++;
                Rechnung.LfdNummer = nextLfd;
                nr = $"R-{DateTime.Now.Year}-{nextLfd}";
            }
            Rechnung.Rechnungsnummer = nr;
        }

        // Runs before FriereSummenEin so the saved row already has its KundeId.
        await SicherstelleKundenAnkerAsync(Rechnung, ct);

        FriereSummenEin(Rechnung);
        _db.Rechnungen.Add(Rechnung);
        // The passed object is tracked by the context after this save and is returned with its
        // generated values.
        await _db.SaveChangesAsync(ct);
        return Rechnung;
    }

    /// <summary>
    /// Replaces a stored draft with the passed invoice, provided it has no payments and keeps the
    /// tax snapshot of the stored version.
    /// </summary>
    public async Task<Rechnung> UpdateAsync(Rechnung Rechnung, CancellationToken ct = default)
    {
        // The stored state is loaded untracked, so the later Update of the passed object does not
        // clash with a second tracked instance of the same key.
        var alt = await _db.Rechnungen
            .AsNoTracking()
            .Include(x => x.ZahlungsZuordnungen)
            .FirstOrDefaultAsync(x => x.Id == Rechnung.Id, ct);
        if (alt == null)
        {
            throw new InvalidOperationException(AppText.Get("Rechnung_Error_NotFound"));
        }
        // The null-conditional Count makes a missing collection count as no payments.
        var hatZahlung = alt.ZahlungsZuordnungen?.Count > 0;
        if (hatZahlung)
        {
            throw new InvalidOperationException(AppText.Get("Rechnung_Error_UnveraenderbarMitZahlungen"));
        }
        // Storniert erfordert weiterhin: keine Zahlungen + noch nie geliefert.
        if (Rechnung.Status == RechnungsStatus.Storniert)
        {
            if (hatZahlung || alt.Lieferdatum.HasValue)
            {
                throw new InvalidOperationException(
                    AppText.Get("Rechnung_Error_StornoBedingungen"));
            }
        }
        // Only drafts can be changed; this check is made against the stored status, so a draft can
        // still be saved with a new status such as Storniert.
        if (alt.Status != RechnungsStatus.Entwurf)
        {
            throw new InvalidOperationException(AppText.Get("Rechnung_Error_AbgeschlossenNichtAendern"));
        }
        // Steuer-Snapshot ab Ausstellung geschuetzt: spaetere Aenderungen an den
        // shop-weiten Steuer-Settings duerfen bestehende Rechnungen nicht
        // nachtraeglich verfaelschen.
        if (alt.SteuerModusZumZeitpunkt != Rechnung.SteuerModusZumZeitpunkt ||
            !string.Equals(alt.SteuerhinweisSnapshot, Rechnung.SteuerhinweisSnapshot, StringComparison.Ordinal) ||
            !string.Equals(alt.SteuernummerSnapshot, Rechnung.SteuernummerSnapshot, StringComparison.Ordinal) ||
            !string.Equals(alt.UstIdSnapshot, Rechnung.UstIdSnapshot, StringComparison.Ordinal))
        {
            // Ordinal comparison, so a change in letter case alone also counts as a change.
            throw new InvalidOperationException(AppText.Get("Rechnung_Error_SteuerSnapshotGesperrt"));
        }

        // Runs the same anchor binding and freezing as CreateAsync, in the same order, before the
        // save.
        await SicherstelleKundenAnkerAsync(Rechnung, ct);

        FriereSummenEin(Rechnung);
        // Update marks the whole passed graph as modified and writes all its columns, not only the
        // changed ones.
        _db.Rechnungen.Update(Rechnung);
        await _db.SaveChangesAsync(ct);
        return Rechnung;
    }

    /// <summary>
    /// Stellt sicher, dass eine neue oder geaenderte Rechnung an einen Anker-Kunden
    /// gebunden wird. Wird der Kunden-Name ohne explizit gesetzte KundeId erfasst,
    /// wird der passende Anker gefunden oder neu angelegt.
    /// </summary>
    private async Task SicherstelleKundenAnkerAsync(Rechnung rechnung, CancellationToken ct)
    {
        // Sets KundeId on invoices that have a customer name but no customer yet, and leaves every
        // other invoice unchanged.
        if (rechnung == null)
        {
            return;
        }
        // Bereits gebundene Rechnung nicht beruehren.
        if (rechnung.KundeId != Guid.Empty)
        {
            return;
        }
        // Ohne Namen kein Anker. Die Rechnung behaelt KundeId = Guid.Empty.
        if (string.IsNullOrWhiteSpace(rechnung.Kundenname))
        {
            return;
        }
        // A new KundenAnkerService is created on the same context for each call, so its changes
        // are saved by the caller's SaveChanges.
        var ankerService = new KundenAnkerService(_db);
        // The billing address is passed along for finding or creating the anchor; the returned id
        // is written back onto the invoice.
        rechnung.KundeId = await ankerService.SicherstelleAnkerAsync(
            rechnung.Kundenname,
            rechnung.Rechnungsadresse,
            ct);
    }

    /// <summary>
    /// Deletes a draft that has neither payments nor a delivery date, together with its anchor
    /// customer once nothing else refers to it; an unknown id does nothing.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Loaded tracked with allocations, because Remove needs the tracked entity and the payment
        // check needs the collection.
        var Rechnung = await _db.Rechnungen.Include(x => x.ZahlungsZuordnungen)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (Rechnung != null)
        {
            if (Rechnung.ZahlungsZuordnungen?.Count > 0)
            {
                throw new InvalidOperationException(
                    AppText.Get("Rechnung_Error_LoeschenMitZahlungen"));
            }
            // GoBD/AO Par. 147 AO: Geliefert-Rechnungen stehen unter
            // 10-jaehriger Aufbewahrungspflicht und duerfen nicht
            // geloescht werden.
            if (Rechnung.Lieferdatum.HasValue)
            {
                throw new InvalidOperationException(
                    AppText.Get("Rechnung_Error_GeliefertNichtLoeschen"));
            }
            // Nur Entwuerfe duerfen geloescht werden.
            if (Rechnung.Status != RechnungsStatus.Entwurf)
            {
                throw new InvalidOperationException(
                    AppText.Get("Rechnung_Error_NurEntwurfLoeschen"));
            }
            // The customer id is saved before Remove so it can still be passed on after the
            // invoice has been marked as deleted.
            var kundeId = Rechnung.KundeId;
            _db.Rechnungen.Remove(Rechnung);
            // Runs before SaveChanges, so the invoice and its orphaned anchor customer are deleted
            // in one save.
            await EntferneVerwaistenAnkerKundenAsync(kundeId, Rechnung.Id, ct);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Marks an anchor customer for removal when no invoice other than the excluded one points to
    /// it; ordinary customers are never removed here.
    /// </summary>
    private async Task EntferneVerwaistenAnkerKundenAsync(Guid kundeId, Guid ausschliessenRechnungId, CancellationToken ct)
    {
        if (kundeId == Guid.Empty)
        {
            return;
        }
        var anker = await _db.Kunden.FirstOrDefaultAsync(k => k.Id == kundeId, ct);
        // Stops for a missing customer and for a customer that is not an anchor, because IstAnker
        // must be exactly true.
        if (anker?.IstAnker != true)
        {
            return;
        }
        // The deleted invoice is still in the database until the save, so it has to be left out by
        // id; IgnoreQueryFilters also counts invoices that global query filters would hide.
        var anderereReferenzen = await _db.Rechnungen
            .IgnoreQueryFilters()
            .AnyAsync(r => r.Id != ausschliessenRechnungId && r.KundeId == kundeId, ct);
        if (anderereReferenzen)
        {
            return;
        }
        // Only marked for deletion; the caller's SaveChanges writes it.
        _db.Kunden.Remove(anker);
    }

    /// <summary>
    /// Basis-Kandidatenliste fuer statusabhängige Listen: nicht storniert,
    /// Entwuerfe nur, wenn ihnen bereits eine Rechnungszahlung zugeordnet ist.
    /// </summary>
    private IQueryable<Rechnung> OffeneKandidaten() =>
        BaseQuery()
            .Where(r =>
                r.Status != RechnungsStatus.Storniert &&
                (r.Status != RechnungsStatus.Entwurf ||
                 r.ZahlungsZuordnungen.Any(z => !z.MahnungId.HasValue)));

    /// <summary>
    /// Returns the invoices whose effective status from BerechneStatus equals the requested one,
    /// after a database prefilter that depends on the status.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> GetRechnungenByStatusAsync(RechnungsStatus status, CancellationToken ct = default)
    {
        // Altstatus Teilbezahlt/Ueberfaellig werden als Offen ausgewertet.
        if (status == RechnungsStatus.Teilbezahlt ||
            status == RechnungsStatus.Ueberfaellig)
        {
            // Because Teilbezahlt and Ueberfaellig are turned into Offen, the in-memory comparison
            // below can still find matches for them.
            status = RechnungsStatus.Offen;
        }

        var uhr = System.Diagnostics.Stopwatch.StartNew();
        IQueryable<Rechnung> query;
        switch (status)
        {
            case RechnungsStatus.Storniert:
                query = BaseQuery()
                    .Where(r => r.Status == RechnungsStatus.Storniert);
                break;
            // Matches OffeneKandidaten the other way round: drafts with an allocation that has no
            // MahnungId count as candidates there and are left out here.
            case RechnungsStatus.Entwurf:
                // Entwurf: noch ohne Rechnungszahlung.
                query = BaseQuery()
                    .Where(r =>
                        r.Status == RechnungsStatus.Entwurf &&
                        !r.ZahlungsZuordnungen.Any(z => !z.MahnungId.HasValue));
                break;
            // Offen and Bezahlt both use the open candidates; they are told apart by
            // BerechneStatus after loading.
            default:
                query = OffeneKandidaten();
                break;
        }

        var kandidaten = await query.ToListAsync(ct);
        // This filter is done in memory because the status depends on saldo calculations that the
        // database query cannot run; for example a stored Offen invoice that is fully paid is
        // returned for Bezahlt, not for Offen.
        var result = kandidaten.Where(r => BerechneStatus(r) == status).ToList();
        // Logs the total time with the ratio of matches to loaded candidates.
        LadezeitProtokoll.Melde("RechnungService", "GetRechnungenByStatus", uhr.ElapsedMilliseconds,
            $"{status}: {result.Count} von {kandidaten.Count} Kandidaten");

        return result;
    }

    /// <summary>
    /// Offene, noch nicht ueberfaellige Rechnungen, nach Faelligkeit sortiert.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> GetOffeneRechnungenAsync(CancellationToken ct = default)
    {
        // The due date falls back to the invoice date when none is set, both in the filter and in
        // the comparison with today's local date.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        // Datenbank vorfiltert: nur noch nicht faellige Kandidaten.
        var kandidaten = await OffeneKandidaten()
            .Where(r => (r.Faelligkeitsdatum ?? r.Datum) >= heute)
            .ToListAsync(ct);
        // The time after loading is kept so the log can show loading and evaluation separately.
        long laden = uhr.ElapsedMilliseconds;
        // Keeps effectively open invoices that are not overdue, earliest due date first, then by
        // invoice number.
        var result = kandidaten
            .Where(r => BerechneStatus(r) == RechnungsStatus.Offen && !r.IstUeberfaellig)
            .OrderBy(r => r.EffektivesFaelligkeitsdatum)
            .ThenBy(r => r.Rechnungsnummer)
            .ToList();
        LadezeitProtokoll.Melde("RechnungService", "GetOffeneRechnungen", uhr.ElapsedMilliseconds,
            $"Laden {laden} ms, Auswerten {uhr.ElapsedMilliseconds - laden} ms, {result.Count} von {kandidaten.Count} Kandidaten");
        return result;
    }

    public async Task<IReadOnlyList<Rechnung>> GetÜberfälligeRechnungenAsync(CancellationToken ct = default)
    {
        // Mirrors GetOffeneRechnungenAsync with the opposite due-date filter, so an invoice is
        // never in both lists for the same day.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        // Datenbank vorfiltert: nur die Faelligkeit < heute kommt aus der
        // Datenbank. BerechneStatus entscheidet anschliessend ueber den
        // eigentlichen Status.
        var kandidaten = await OffeneKandidaten()
            .Where(r => (r.Faelligkeitsdatum ?? r.Datum) < heute)
            .ToListAsync(ct);
        long laden = uhr.ElapsedMilliseconds;
        // Most overdue first; on equal days, earlier due date and then number decide.
        var result = kandidaten
            .Where(r => BerechneStatus(r) == RechnungsStatus.Offen && r.IstUeberfaellig)
            .OrderByDescending(r => r.TageUeberfaellig)
            .ThenBy(r => r.EffektivesFaelligkeitsdatum)
            .ThenBy(r => r.Rechnungsnummer)
            .ToList();
        LadezeitProtokoll.Melde("RechnungService", "GetUeberfaelligeRechnungen", uhr.ElapsedMilliseconds,
            $"Laden {laden} ms, Auswerten {uhr.ElapsedMilliseconds - laden} ms, {result.Count} von {kandidaten.Count} Kandidaten");
        return result;
    }

    /// <summary>
    /// Goes through the default branch of GetRechnungenByStatusAsync and keeps the open candidates
    /// that BerechneStatus rates as Bezahlt.
    /// </summary>
    public Task<IReadOnlyList<Rechnung>> GetBezahltRechnungenAsync(CancellationToken ct = default)
        => GetRechnungenByStatusAsync(RechnungsStatus.Bezahlt, ct);

    /// <summary>
    /// Teilbezahlt ist kein eigener Status mehr; liefert die offenen Rechnungen.
    /// </summary>
    public Task<IReadOnlyList<Rechnung>> GetTeilbezahlteRechnungenAsync(CancellationToken ct = default)
        => GetOffeneRechnungenAsync(ct);

    /// <summary>
    /// Entwurf is the status used for invoices still in progress.
    /// </summary>
    public Task<IReadOnlyList<Rechnung>> GetInBearbeitungRechnungenAsync(CancellationToken ct = default)
        => GetRechnungenByStatusAsync(RechnungsStatus.Entwurf, ct);

    /// <summary>
    /// Derives the effective status from the stored status and the saldo service amounts: Storniert
    /// stays; a draft without payments stays Entwurf; with payments, nothing open gives Bezahlt and
    /// any remainder gives Offen; without payments, the full-payment test or an open amount
    /// decides, otherwise Entwurf.
    /// </summary>
    public RechnungsStatus BerechneStatus(Rechnung r)
    {
        // Storniert bleibt Storniert.
        if (r.Status == RechnungsStatus.Storniert)
        {
            return RechnungsStatus.Storniert;
        }

        // Offen: voll ausgeglichene Rechnungen gelten als Bezahlt.
        var offen = _saldoService.GetOffenerBetrag(r);
        var bezahlt = _saldoService.GetBereitsBezahlt(r);

        // Entwurf ohne Zahlung bleibt Entwurf.
        if (r.Status == RechnungsStatus.Entwurf && bezahlt.IsZero)
        {
            return RechnungsStatus.Entwurf;
        }

        // Mindestens eine Zahlung → Bezahlt (vollständig) oder Offen.
        if (!bezahlt.IsZero)
        {
            // An open amount of zero or less (overpaid) counts as paid, for example 100.00 gross
            // and 100.00 paid gives Bezahlt, while 60.00 paid gives Offen.
            if (offen.Cents <= 0)
            {
                return RechnungsStatus.Bezahlt;
            }
            // noch Rest offen
            return RechnungsStatus.Offen;
        }

        // Keine Zahlung
        if (_saldoService.IsVollBezahlt(r))
        {
            return RechnungsStatus.Bezahlt;
        }
        if (offen.Cents > 0)
        {
            return RechnungsStatus.Offen;
        }
        // Neither paid nor open, such as an invoice with a total of zero, is rated Entwurf.
        return RechnungsStatus.Entwurf;
    }

    /// <summary>
    /// Summe der offenen Betraege aller Rechnungen mit Status Offen.
    /// </summary>
    public async Task<Money> GetGesamtOffenePostenAsync(CancellationToken ct = default)
    {
        // Loads all open candidates and adds up, in memory, the open amounts of those whose
        // effective status is Offen, whether overdue or not.
        var risiko = await OffeneKandidaten().ToListAsync(ct);
        var sum = new Money(0);
        foreach (var r in risiko)
        {
            if (BerechneStatus(r) == RechnungsStatus.Offen)
            {
                sum += _saldoService.GetOffenerBetrag(r);
            }
        }
        return sum;
    }

    /// <summary>
    /// Berechnet den bereits bezahlten Betrag einer Rechnung aus den gespeicherten
    /// Zahlungs-Zuordnungen. Liefert Money(0) wenn keine Rechnung oder keine
    /// Zuordnungen vorhanden sind. Zuordnungen mit MahnungId weisen eine Zahlung
    /// einer Mahnung zu, keiner Rechnung — fliessen nicht mit ein.
    /// </summary>
    public async Task<Money> GetBezahlterBetragAsync(
        Guid rechnungId,
        CancellationToken ct = default)
    {
        // Only allocations to this invoice without MahnungId are added, so payments of dunning
        // fees or interest are not counted.
        var bezahlt = await _db.Zahlungen
            .Where(z => z.Zuordnungen.Any(zz => zz.RechnungId == rechnungId && zz.MahnungId == null))
            .SelectMany(z => z.Zuordnungen.Where(zz => zz.RechnungId == rechnungId && zz.MahnungId == null))
            .SumAsync(zz => (long?)zz.Betrag.Cents, ct) ?? 0L;

        return new Money(bezahlt);
    }

    /// <summary>
    /// Synchronisiert den RechnungsStatus mit der tatsächlichen Bezahlung.
    /// Status wird nur dann aktualisiert, wenn er vom gespeicherten Wert abweicht.
    /// Liefert die Anzahl der geaenderten Rechnungen.
    /// </summary>
    public async Task<int> BereinigeRechnungsStatusAsync(CancellationToken ct = default)
    {
        // Loaded tracked, because status changes are written back by the save below.
        var rechnungen = await _db.Rechnungen
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .ToListAsync(ct);

        var updated = 0;
        foreach (var r in rechnungen)
        {
            // Writes the effective status back onto the stored one; only differing invoices get a
            // new UpdatedAt and are counted.
            var neuerStatus = BerechneStatus(r);
            if (r.Status != neuerStatus)
            {
                r.Status = neuerStatus;
                r.UpdatedAt = DateTime.UtcNow;
                updated++;
            }
        }
        // Skips the save when nothing changed.
        if (updated > 0)
        {
            await _db.SaveChangesAsync(ct);
        }
        return updated;
    }

    /// <summary>
    /// Summe der offenen Betraege aller ueberfaelligen Rechnungen.
    /// </summary>
    public async Task<Money> GetGesamtÜberfälligAsync(CancellationToken ct = default)
    {
        // Uses the same filter and selection as the overdue list, so both totals always agree.
        var ueberfaellige = await GetÜberfälligeRechnungenAsync(ct);
        var sum = new Money(0);
        foreach (var r in ueberfaellige)
        {
            sum += _saldoService.GetOffenerBetrag(r);
        }
        return sum;
    }

    /// <summary>
    /// Ordnet eine Zahlung vollstaendig einer Rechnung zu und liefert die
    /// Rechnung mit ihren Zuordnungen zurueck.
    /// </summary>
    public async Task<Rechnung> AddZahlungAsync(Guid rechnungId, Zahlung zahlung, CancellationToken ct = default)
    {
        // Wraps the payment in a request with one allocation of the full amount, so all checks and
        // the status recalculation of AddZahlungVerteiltAsync apply.
        await AddZahlungVerteiltAsync(new ZahlungVerteilenRequest
        {
            Betrag = zahlung.Betrag,
            Datum = zahlung.Datum,
            Zahlungsart = zahlung.Zahlungsart,
            KontoId = zahlung.KontoId,
            Absender = zahlung.Absender,
            Referenz = zahlung.Referenz,
            Notiz = zahlung.Notiz,
            Zuordnungen = [new ZahlungsZuordnungsAnfrage { RechnungId = rechnungId, Betrag = zahlung.Betrag }]
        }, ct);

        // Loaded again untracked after the save so the caller gets the invoice with its current
        // allocations.
        return await _db.Rechnungen
            .Include(x => x.ZahlungsZuordnungen)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == rechnungId, ct)
            ?? throw new InvalidOperationException(AppText.Get("Rechnung_Error_NotFound"));
    }

    public async Task<IReadOnlyList<Zahlung>> GetNichtZugeordneteZahlungenAsync(CancellationToken ct = default)
    {
        // Payments with no allocation at all, oldest first; the id breaks ties so the order is
        // stable.
        return await _db.Zahlungen.AsNoTracking()
            .Include(z => z.Zuordnungen)
            .Where(z => z.Zuordnungen == null || z.Zuordnungen.Count == 0)
            .OrderBy(z => z.Datum)
            .ThenBy(z => z.Id)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<OffeneMahngebuehrInfo>> GetOffeneMahngebuehrenAsync(
        Guid rechnungId, CancellationToken ct = default)
    {
        // An unknown invoice id returns an empty list, not an exception.
        var rechnung = await _db.Rechnungen.AsNoTracking()
            .Include(r => r.Mahnungen)
            .Include(r => r.ZahlungsZuordnungen)
            .FirstOrDefaultAsync(r => r.Id == rechnungId, ct);
        if (rechnung == null)
        {
            return Array.Empty<OffeneMahngebuehrInfo>();
        }

        var result = new List<OffeneMahngebuehrInfo>();
        // Only dunning letters with a fee greater than 0 are considered, in ascending level order.
        foreach (var mahnung in rechnung.Mahnungen
            .Where(m => m.Gebuehr.HasValue && m.Gebuehr.Value.Cents > 0)
            .OrderBy(m => (int)m.Stufe))
        {
            // Counts allocations to this dunning letter that belong to the fee; stored entries
            // without MahnPostenArt count as fee.
            var bezahlt = rechnung.ZahlungsZuordnungen
                .Where(z => z.MahnungId == mahnung.Id && ZuordnungGehoertZu(z.MahnPostenArt, MahnNebenforderungArt.Mahngebuehr))
                .Aggregate(new Money(0), (sum, z) => sum + z.Betrag);
            // For example a fee of 5.00 with 2.00 paid leaves 3.00; letters with nothing left are
            // not returned.
            var offen = mahnung.Gebuehr.Value - bezahlt;
            if (offen.Cents > 0)
            {
                result.Add(new OffeneMahngebuehrInfo(
                    mahnung.Id,
                    mahnung.Stufe,
                    mahnung.Datum,
                    mahnung.Gebuehr.Value,
                    bezahlt,
                    offen));
            }
        }
        return result;
    }

    /// <summary>
    /// Alle gemahnten Nebenforderungen einer Rechnung (Mahngebuehr und Verzugszinsen),
    /// soweit noch nicht ausgeglichen.
    /// </summary>
    public async Task<IReadOnlyList<OffeneMahnforderungInfo>> GetOffeneMahnforderungenAsync(
        Guid rechnungId, CancellationToken ct = default)
    {
        var rechnung = await _db.Rechnungen.AsNoTracking()
            .Include(r => r.Mahnungen)
            .Include(r => r.ZahlungsZuordnungen)
            .FirstOrDefaultAsync(r => r.Id == rechnungId, ct);
        if (rechnung == null)
        {
            return Array.Empty<OffeneMahnforderungInfo>();
        }

        var result = new List<OffeneMahnforderungInfo>();
        // Adds one entry per dunning letter and claim type while something is still open; missing
        // or non-positive claims are skipped.
        void Aufnehmen(Mahnung mahnung, MahnNebenforderungArt art, Money? betrag)
        {
            if (!betrag.HasValue || betrag.Value.Cents <= 0)
            {
                return;
            }
            // Nur Zahlungen auf genau diese Mahnung und diese Forderungsart zaehlen.
            var bezahlt = rechnung.ZahlungsZuordnungen
                .Where(z => z.MahnungId == mahnung.Id && ZuordnungGehoertZu(z.MahnPostenArt, art))
                .Aggregate(new Money(0), (sum, z) => sum + z.Betrag);
            var offen = betrag.Value - bezahlt;
            if (offen.Cents <= 0)
            {
                return; // schon vollständig ausgeglichen
            }
            result.Add(new OffeneMahnforderungInfo(
                mahnung.Id, mahnung.Stufe, mahnung.Datum, art, betrag.Value, bezahlt, offen));
        }

        // For each level the fee comes first, then the interest, so callers get a stable order.
        foreach (var mahnung in rechnung.Mahnungen.OrderBy(m => (int)m.Stufe))
        {
            Aufnehmen(mahnung, MahnNebenforderungArt.Mahngebuehr, mahnung.Gebuehr);
            Aufnehmen(mahnung, MahnNebenforderungArt.Verzugszinsen, mahnung.VerzugszinsBetrag);
        }
        return result;
    }

    /// <summary>
    /// Key used for duplicate detection: allocations to a dunning letter without a type count as
    /// fee, and invoice allocations have no type.
    /// </summary>
    private static MahnNebenforderungArt? NebenforderungsArt(ZahlungsZuordnungsAnfrage zuordnung)
        => zuordnung.MahnungId.HasValue ? zuordnung.MahnPostenArt ?? MahnNebenforderungArt.Mahngebuehr : null;

    /// <summary>
    /// Interest matches only stored interest entries; a fee matches stored fee entries and entries
    /// without a type.
    /// </summary>
    private static bool ZuordnungGehoertZu(MahnNebenforderungArt? gespeichert, MahnNebenforderungArt art)
        => art == MahnNebenforderungArt.Verzugszinsen
            ? gespeichert == MahnNebenforderungArt.Verzugszinsen
            : gespeichert is null or MahnNebenforderungArt.Mahngebuehr;

    /// <summary>
    /// Checks a payment request, creates a new payment or fills in an existing unallocated one,
    /// adds the allocations and recalculates status and paid total of each affected invoice in one
    /// save.
    /// </summary>
    public async Task<Zahlung> AddZahlungVerteiltAsync(ZahlungVerteilenRequest request, CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (request.Betrag.Cents <= 0) throw new InvalidOperationException(AppText.Get("Zahlung_Error_BetragPositiv"));
        if (request.KontoId == null) throw new InvalidOperationException(AppText.Get("Zahlung_Error_ZielkontoWaehlen"));
        // The target account must exist and be active; the query is untracked and only checks that
        // it is there.
        if (await _db.Konten.AsNoTracking().FirstOrDefaultAsync(k => k.Id == request.KontoId.Value && k.IstAktiv, ct) == null)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_ZielkontoNichtVerfuegbar"));
        if (string.IsNullOrWhiteSpace(request.Absender)) throw new InvalidOperationException(AppText.Get("Zahlung_Error_AbsenderErforderlich"));

        if (request.Zuordnungen == null || request.Zuordnungen.Count == 0)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_MindEineZuordnung"));

        // The same invoice, dunning letter and claim type may appear only once per request; the
        // message names the invoice of the first duplicate.
        var doppelter = request.Zuordnungen
            .GroupBy(z => (z.RechnungId, z.MahnungId, Art: NebenforderungsArt(z)))
            .FirstOrDefault(g => g.Count() > 1);
        if (doppelter != null)
            throw new InvalidOperationException(AppText.Format(
                "Rechnung_Error_MehrfachZugeordnet", doppelter.Key.RechnungId));

        foreach (var z in request.Zuordnungen)
            if (z.Betrag.Cents <= 0)
                throw new InvalidOperationException(AppText.Get("Zahlung_Error_ZuordnungsbetragPositiv"));
        // Allocations may add up to less than the payment, but not more: 100.00 split as 60.00 +
        // 50.00 gives 110.00 and is rejected.
        var zugeordneteSumme = request.Zuordnungen.Aggregate(new Money(0), (sum, item) => sum + item.Betrag);
        if (zugeordneteSumme.Cents > request.Betrag.Cents)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_SummeUeberschreitet"));

        // Alle betroffenen Rechnungen in einem Query laden (inkl. Positionen für
        // Saldo-Berechnung). Mahnungen mit Include geladen, damit die MahnungId-
        // Zuordnung gegen die tatsächlich vorhandenen Mahnungen geprüft werden kann.
        var invoiceIds = request.Zuordnungen.Select(z => z.RechnungId).Distinct().ToList();
        // Loaded tracked with positions, allocations and dunning letters, because they are
        // checked, changed and saved below.
        var rechnungen = await _db.Rechnungen
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .Include(r => r.Mahnungen)
            .Where(r => invoiceIds.Contains(r.Id)).ToListAsync(ct);
        if (rechnungen.Count != invoiceIds.Count)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_ZugeordneteRechnungFehlt"));

        // Every allocation is checked against the state before this payment, and nothing is added
        // until all of them pass.
        foreach (var zuordnung in request.Zuordnungen)
        {
            var rechnung = rechnungen.First(x => x.Id == zuordnung.RechnungId);
            if (rechnung.Status == RechnungsStatus.Entwurf) throw new InvalidOperationException(AppText.Format("Zahlung_Error_EntwurfNichtBezahlen", rechnung.Rechnungsnummer));

            // Zuordnung auf eine Mahnung: der Betrag darf den Rest der jeweiligen
            // Nebenforderung (Mahngebuehr oder Verzugszinsen) nicht uebersteigen.
            if (zuordnung.MahnungId.HasValue)
            {
                // The dunning letter must belong to this invoice; the claim type falls back to fee
                // when it is not given.
                var art = zuordnung.MahnPostenArt ?? MahnNebenforderungArt.Mahngebuehr;
                var mahnung = rechnung.Mahnungen?.FirstOrDefault(m => m.Id == zuordnung.MahnungId.Value);
                if (mahnung == null)
                {
                    throw new InvalidOperationException(AppText.Get("Zahlung_Error_MahnungFalscheRechnung"));
                }

                var bereitsBezahlt = rechnung.ZahlungsZuordnungen
                    .Where(z => z.MahnungId == mahnung.Id && ZuordnungGehoertZu(z.MahnPostenArt, art))
                    .Aggregate(new Money(0), (sum, z) => sum + z.Betrag);
                var posten = art == MahnNebenforderungArt.Verzugszinsen
                    ? mahnung.VerzugszinsBetrag ?? new Money(0)
                    : mahnung.Gebuehr ?? new Money(0);
                var posteninfo = art == MahnNebenforderungArt.Verzugszinsen
                    ? MahnstufenNamen.PostenLabel(MahnNebenforderungArt.Verzugszinsen, mahnung.Stufe)
                    : MahnstufenNamen.PostenLabel(MahnNebenforderungArt.Mahngebuehr, mahnung.Stufe);
                // For example interest of 8.00 with 3.00 paid leaves 5.00; 6.00 would be rejected,
                // and with nothing left the claim counts as settled.
                var rest = posten - bereitsBezahlt;
                if (rest.Cents <= 0)
                {
                    throw new InvalidOperationException(AppText.Format("Zahlung_Error_BereitsBeglichen", posteninfo));
                }
                if (zuordnung.Betrag.Cents > rest.Cents)
                {
                    throw new InvalidOperationException(AppText.Format("Zahlung_Error_ZuordnungUebersteigtPosten", posteninfo));
                }
            }
            else
            {
                // Allocations without a dunning letter go to the invoice's own open amount from
                // the saldo service; an allocation may be smaller but never larger.
                var offen = _saldoService.GetOffenerBetrag(rechnung);
                if (offen.Cents <= 0)
                {
                    throw new InvalidOperationException(AppText.Format("Zahlung_Error_KeinOffenerBetrag", rechnung.Rechnungsnummer));
                }

                if (zuordnung.Betrag.Cents > offen.Cents)
                {
                    throw new InvalidOperationException(AppText.Format("Zahlung_Error_ZuordnungUebersteigtOffen", rechnung.Rechnungsnummer));
                }
            }
        }

        // Bestehende Zahlung aktualisieren (Bestätigen) oder neue anlegen.
        Zahlung zahlung;
        // With a ZahlungId an existing payment is confirmed instead of creating a new one; it must
        // not be allocated yet and its amount must match to the cent.
        if (request.ZahlungId != null)
        {
            var existing = await _db.Zahlungen
                .Include(z => z.Zuordnungen)
                .FirstOrDefaultAsync(z => z.Id == request.ZahlungId.Value, ct)
                ?? throw new InvalidOperationException(AppText.Get("Zahlung_Error_NichtGefunden"));

            if (existing.Zuordnungen != null && existing.Zuordnungen.Count > 0)
                throw new InvalidOperationException(AppText.Get("Zahlung_Error_SchonZugeordnet"));

            // Der Betrag der bestehenden Zahlung muss zum Request passen.
            if (existing.Betrag.Cents != request.Betrag.Cents)
                throw new InvalidOperationException(AppText.Get("Zahlung_Error_BetragPasstNicht"));

            // The amount stays untouched; all other fields are overwritten from the request, and
            // the sender is trimmed.
            existing.Absender = request.Absender.Trim();
            existing.Zahlungsart = request.Zahlungsart;
            existing.Datum = request.Datum;
            existing.Referenz = request.Referenz;
            existing.Notiz = request.Notiz;
            existing.KontoId = request.KontoId;
            zahlung = existing;
        }
        else
        {
            zahlung = new Zahlung
            {
                Betrag = request.Betrag,
                Datum = request.Datum,
                Zahlungsart = request.Zahlungsart,
                Absender = request.Absender.Trim(),
                Referenz = request.Referenz,
                Notiz = request.Notiz,
                KontoId = request.KontoId
            };
            _db.Zahlungen.Add(zahlung);
        }

        // One allocation per request entry; the type is stored only for dunning allocations and
        // falls back to fee.
        foreach (var zuordnung in request.Zuordnungen)
        {
            var rechnung = rechnungen.First(x => x.Id == zuordnung.RechnungId);
            var item = new ZahlungsZuordnung
            {
                Zahlung = zahlung, // explizit setzen: Navigation + Id in einem Schritt
                Rechnung = rechnung,
                RechnungId = zuordnung.RechnungId,
                MahnungId = zuordnung.MahnungId,
                MahnPostenArt = zuordnung.MahnungId != null
                    ? zuordnung.MahnPostenArt ?? MahnNebenforderungArt.Mahngebuehr
                    : null,
                Betrag = zuordnung.Betrag
            };
            _db.ZahlungsZuordnungen.Add(item);
        }

        // Ohne DetectChanges wuerde BerechneStatus die neuen Zuordnungen in den
        // Navigationen der Rechnungen nicht sehen.
        _db.ChangeTracker.DetectChanges();

        // Jede betroffene Rechnung: Status und SummeBezahlt in einem SaveChanges.
        foreach (var r in rechnungen)
        {
            // Status and paid total come from the navigations, which by now also include the new
            // allocations.
            r.Status = BerechneStatus(r);
            r.SummeBezahlt = _saldoService.GetBereitsBezahlt(r);
            r.UpdatedAt = DateTime.UtcNow;
        }

        // The new or changed payment, the allocations and the invoice changes are written in one
        // save.
        await _db.SaveChangesAsync(ct);
        return zahlung;
    }

    /// <summary>
    /// Schreibt SummeNetto/SummeSteuer/SummeBrutto und SteuerAufschluesselung auf die
    /// Rechnung. Bei Entwuerfen auf 0 zurueck.
    /// Wird in CreateAsync/UpdateAsync vor dem Save aufgerufen.
    /// </summary>
    private void FriereSummenEin(Rechnung rechnung)
    {
        // Entwurf: Summen genullt (0 €, keine Aufschluesselung). Andere Rechnungen: Netto,
        // Steuer und Brutto in der Rechnung speichern.
        if (rechnung.Status == RechnungsStatus.Entwurf)
        {
            rechnung.SummeNetto = new Money(0);
            rechnung.SummeSteuer = new Money(0);
            rechnung.SummeBrutto = new Money(0);
            rechnung.SteuerAufschluesselungJson = null;
        }
        else
        {
            // The computed values are copied onto stored columns so later changes to how they are
            // computed do not alter issued invoices.
            rechnung.SummeNetto = rechnung.Netto;
            rechnung.SummeSteuer = rechnung.Steuer;
            rechnung.SummeBrutto = rechnung.Brutto;
            // The tax segments are stored as JSON; BackfillSummenAsync relies on a null here
            // meaning that totals were never frozen.
            var segmente = Steueraufschluesselung.Berechne(rechnung);
            rechnung.SteuerAufschluesselungJson = Steueraufschluesselung.Serialisiere(segmente);

            // Faelligkeitsdatum auf Datum setzen, falls nicht explizit gesetzt.
            rechnung.Faelligkeitsdatum = rechnung.Faelligkeitsdatum ?? rechnung.Datum;
        }
    }

    /// <summary>
    /// Nachtrag: alle Rechnungen ohne aufgeschluesselte Summen
    /// (SteuerAufschluesselungJson == null) bekommen SummeNetto/SummeSteuer/SummeBrutto,
    /// die Aufschluesselung und SummeBezahlt nachgetragen. Entwuerfe werden ausgelassen.
    /// </summary>
    public async Task<int> BackfillSummenAsync(CancellationToken ct = default)
    {
        // Tracked, and only non-drafts without a breakdown; after one run they have JSON and are
        // not loaded again.
        var rechnungen = await _db.Rechnungen
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .Where(r => r.Status != RechnungsStatus.Entwurf &&
                        r.SteuerAufschluesselungJson == null)
            .ToListAsync(ct);

        foreach (var r in rechnungen)
        {
            FriereSummenEin(r);
            // The paid total is filled in as well, as AddZahlungVerteiltAsync does for new
            // payments.
            r.SummeBezahlt = _saldoService.GetBereitsBezahlt(r);
        }

        if (rechnungen.Count > 0)
        {
            await _db.SaveChangesAsync(ct);
        }
        return rechnungen.Count;
    }

    /// <summary>
    /// New payments must not carry an id, otherwise AddZahlungVerteiltAsync would look up an
    /// existing one.
    /// </summary>
    public Task<Zahlung> CreatePaymentWithAssignmentsAsync(
        ZahlungVerteilenRequest request,
        CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (request.ZahlungId != null)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_KeineIdBeimErfassen"));
        return AddZahlungVerteiltAsync(request, ct);
    }

    /// <summary>
    /// Requires an id so AddZahlungVerteiltAsync takes the existing-payment branch.
    /// </summary>
    public Task<Zahlung> AssignExistingPaymentAsync(
        ZahlungVerteilenRequest request,
        CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (request.ZahlungId == null)
            throw new InvalidOperationException(AppText.Get("Zahlung_Error_IdZumZuordnenNoetig"));
        return AddZahlungVerteiltAsync(request, ct);
    }

    /// <summary>
    /// Storniert eine Zahlung vollstaendig: alle Zuordnungen werden entfernt
    /// und der Status aller betroffenen Rechnungen neu berechnet.
    /// Die Zahlung selbst bleibt in der Datenbank fuer die Historie.
    /// </summary>
    public async Task ZahlungStornierenAsync(Guid zahlungId, string? grund = null, CancellationToken ct = default)
    {
        // Tracked with its allocations, because they are deleted and the payment itself stays.
        var zahlung = await _db.Zahlungen
            .Include(x => x.Zuordnungen)
            .FirstOrDefaultAsync(x => x.Id == zahlungId, ct);
        if (zahlung == null) throw new InvalidOperationException(AppText.Get("Zahlung_Error_NichtGefunden"));

        // The invoice ids are collected before RemoveRange while the allocations are still listed
        // on the payment.
        var rechnungsIds = zahlung.Zuordnungen.Select(x => x.RechnungId).Distinct().ToList();
        if (zahlung.Zuordnungen.Count > 0)
        {
            _db.ZahlungsZuordnungen.RemoveRange(zahlung.Zuordnungen);
        }

        if (rechnungsIds.Count > 0)
        {
            var rechnungen = await _db.Rechnungen
                .Include(x => x.Positionen)
                .Include(x => x.ZahlungsZuordnungen)
                .Where(x => rechnungsIds.Contains(x.Id)).ToListAsync(ct);
            foreach (var r in rechnungen)
            {
                // Die entfernten Zuordnungen stehen bis zum Speichern noch in der Navigation.
                r.ZahlungsZuordnungen.RemoveAll(zahlung.Zuordnungen.Contains);
                r.Status = BerechneStatus(r);
                r.SummeBezahlt = _saldoService.GetBereitsBezahlt(r);
                r.UpdatedAt = DateTime.UtcNow;
            }
        }
        // Saves in every case, even for a payment without allocations.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Storniert eine Zahlung und legt eine neue Korrektur-Zahlung an.
    /// Der Bezug zur alten Zahlung wird in der Notiz der neuen Zahlung vermerkt.
    /// </summary>
    public async Task<Zahlung> ZahlungKorrigierenAsync(ZahlungKorrekturRequest request, CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var neueZahlung = request.NeueZahlung
            ?? throw new InvalidOperationException(AppText.Get("Zahlung_Error_NeueZahlungFehlt"));

        // The transaction covers the SaveChanges of both steps; if the new allocation fails,
        // disposing without commit rolls back the cancellation too.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // 1. Alte Zahlung stornieren
        await ZahlungStornierenAsync(request.ZahlungId, request.Grund, ct);

        // 2. Neue Korrektur-Zahlung verteilen

        // Bezug in der Notiz vermerken
        var vorhandeneNotiz = neueZahlung.Notiz;
        // Adds a reference to the old payment id as a new line under an existing note, or as the
        // whole note when there is none.
        neueZahlung.Notiz = string.IsNullOrWhiteSpace(vorhandeneNotiz)
            ? $"Korrektur zu Zahlung {request.ZahlungId}"
            : $"{vorhandeneNotiz}\nKorrektur zu Zahlung {request.ZahlungId}";

        // Runs all checks of a new booking against the invoices already freed by the cancellation.
        var ergebnis = await AddZahlungVerteiltAsync(neueZahlung, ct);
        await tx.CommitAsync(ct);
        return ergebnis;
    }

    /// <summary>
    /// Sucht passende Rechnungen basierend auf Betrag, Rechnungsnummer und Referenz.
    /// Matching-Regeln:
    /// 1. Rechnungsnummern aus dem Text (exakt, ohne Gross-/Kleinschreibung)
    /// 2. Referenz oder Rechnungsnummer gleich der Referenz (nur ohne Nummern im Text)
    /// 3. Alle offenen Rechnungen bis zum Zahlungsdatum
    /// Innerhalb jeder Stufe wird ein exakt passender offener Betrag bevorzugt.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> GetPassendeRechnungenAsync(
        decimal betrag,
        DateOnly datum,
        string? rechnungsnummer,
        string? referenz,
        CancellationToken ct = default)
    {
        // Loads every invoice and keeps, in memory, those with a positive open amount whose stored
        // status is neither draft nor cancelled.
        var rechnungen = (await BaseQuery().ToListAsync(ct))
            .Where(r => _saldoService.GetOffenerBetrag(r).Cents > 0)
            .Where(r => r.Status != RechnungsStatus.Entwurf && r.Status != RechnungsStatus.Storniert)
            .ToList();

        // Numbers found in the text win: if any of them matches exactly, only those invoices are
        // returned.
        var nummern = ParseRechnungsnummern(rechnungsnummer);
        if (nummern.Count > 0)
        {
            var exakt = rechnungen.Where(r => nummern.Contains(r.Rechnungsnummer, StringComparer.OrdinalIgnoreCase)).ToList();
            if (exakt.Count > 0)
            {
                return OrderWithAmountPriority(exakt, betrag);
            }
        }

        // The reference is tried only when no numbers were found in the text; numbers that match
        // nothing skip this stage too.
        if (nummern.Count == 0 && !string.IsNullOrWhiteSpace(referenz))
        {
            var perReferenz = rechnungen
                .Where(r =>
                    string.Equals(r.Referenz, referenz, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Rechnungsnummer, referenz, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (perReferenz.Count > 0)
            {
                return OrderWithAmountPriority(perReferenz, betrag);
            }
        }

        // Last stage: all candidates dated on or before the payment date; a default date applies
        // no date limit.
        var kandidatenMitBetrag = rechnungen
            .Where(r => datum == default || r.Datum <= datum)
            .ToList();
        return OrderWithAmountPriority(kandidatenMitBetrag, betrag);
    }

    /// <summary>
    /// Splits on spaces, commas, semicolons, tabs and line breaks and drops duplicates without
    /// regard to case: "R-1, r-1;R-2" gives R-1 and R-2.
    /// </summary>
    private static List<string> ParseRechnungsnummern(string? rechnungsnummer)
    {
        if (string.IsNullOrWhiteSpace(rechnungsnummer))
        {
            return [];
        }
        return rechnungsnummer
            .Split([' ', ',', ';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<Rechnung> OrderWithAmountPriority(IEnumerable<Rechnung> source, decimal betrag)
    {
        // Converts the amount to cents, rounding halves away from zero: 119.995 gives 12000; zero
        // or negative gives 0, which turns off the exact-amount preference.
        var betragInCents = betrag > 0 ? (long)Math.Round(betrag * 100m, MidpointRounding.AwayFromZero) : 0L;
        // The open amount must match to the cent to come first; after that, overdue days, due date
        // and number decide.
        return source
            .OrderByDescending(r => betragInCents > 0 && r.OffenerBetrag.Cents == betragInCents) // exakter Betrag bevorzugt
            .ThenByDescending(r => r.TageUeberfaellig) // dann überfällige zuerst
            .ThenBy(r => r.EffektivesFaelligkeitsdatum) // dann nach Fälligkeit
            .ThenBy(r => r.Rechnungsnummer) // zuletzt nach Nummer
            .ToList();
    }
}
