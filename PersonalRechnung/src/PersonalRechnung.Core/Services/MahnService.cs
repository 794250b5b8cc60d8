/*
 * Works out which open invoices are overdue for dunning, and creates dunning notices (Mahnungen)
 * for them. EvaluateCasesAsync loads the unpaid, uncancelled invoices without a dunning stop,
 * together with their earlier notices. It picks the next stage for each invoice and prices the fee
 * and default interest. CreateDueMahnungenAsync turns the due cases into requests, and
 * CreateMahnungAsync saves each one while setting the invoice's stage. Every public entry point
 * first passes the Pro edition guard and reads the dunning policy through GetMahnPolicySettings.
 */
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Data;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.Services;

public sealed class MahnService : IMahnService
{
    private readonly RechnungDbContext _db;
    private readonly IRechnungsSaldoService _saldoService;
    /// <summary>
    /// May be null; it is passed unchanged to AppEditionGuard.RequirePro, which decides how a
    /// missing feature service is treated.
    /// </summary>
    private readonly IAppFeatureStateService? _features;

    public MahnService(RechnungDbContext db, IRechnungsSaldoService saldoService, IAppFeatureStateService? features = null)
    {
        _db = db;
        _saldoService = saldoService;
        _features = features;
    }

    /// <summary>
    /// Called at the start of every public method, so a non-Pro edition is stopped before any
    /// database access. The string only names the blocked function.
    /// </summary>
    private void EnsurePro(string funktion) => AppEditionGuard.RequirePro(_features, funktion);

    /// <summary>
    /// Filters on the Mahnstufe stored on the invoice itself, the stage CreateMahnungAsync last
    /// set, not on the notices recorded in Mahnungen.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> GetMahnstufeAsync(Mahnstufe stufe, CancellationToken ct = default)
    {
        EnsurePro("Mahnstufen anzeigen");
        return await _db.Rechnungen
            .AsNoTracking()
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .Where(r => r.Status != RechnungsStatus.Bezahlt && r.Status != RechnungsStatus.Storniert)
            .Where(r => !r.Mahnstopp)
            .Where(r => r.Mahnstufe == stufe)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Lists cases whether or not the next stage is due yet, each flagged by IstFaelligAmStichtag.
    /// The caller's base rate replaces the stored one in the interest calculation.
    /// </summary>
    public async Task<IReadOnlyList<MahnfallDto>> GetMahnfaelleAsync(decimal basiszinsProzent, DateOnly? stichtag = null, CancellationToken ct = default)
    {
        EnsurePro("Mahnfälle");
        var settings = GetMahnPolicySettings();
        return await EvaluateCasesAsync(settings, basiszinsProzent, stichtag ?? DateOnly.FromDateTime(DateTime.Today), filterDueOnly: false, ct);
    }

    /// <summary>
    /// Returns only cases whose next stage has reached its waiting period. It uses the stored base
    /// rate, so the base-rate adjustment in EvaluateCasesAsync cancels out.
    /// </summary>
    public async Task<IReadOnlyList<MahnfallDto>> EvaluateDueCasesAsync(DateOnly? asOfDate = null, CancellationToken ct = default)
    {
        EnsurePro("Fälligkeitsprüfung (Mahnwesen)");
        var settings = GetMahnPolicySettings();
        return await EvaluateCasesAsync(settings, settings.BasiszinsProzent, asOfDate ?? DateOnly.FromDateTime(DateTime.Today), filterDueOnly: true, ct);
    }

    public Task<MahnPolicyDto> GetActivePolicyAsync(CancellationToken ct = default)
    {
        EnsurePro("Mahn-Einstellungen");
        return Task.FromResult(ToDto(GetMahnPolicySettings()));
    }

    /// <summary>
    /// Writes straight into the policy object held by the context. Later reads through
    /// GetMahnPolicySettings on the same context see the new values. Negative day counts become 0,
    /// while fees and the base rate are taken as given.
    /// </summary>
    public Task SaveActivePolicyAsync(MahnPolicyUpdateRequest request, CancellationToken ct = default)
    {
        EnsurePro("Mahn-Einstellungen");
        if (request == null) throw new ArgumentNullException(nameof(request));

        var settings = GetMahnPolicySettings();
        settings.BasiszinsProzent = request.BasiszinsProzent;
        settings.GetStufe(Mahnstufe.Zahlungserinnerung).TageNachFaelligkeit = Math.Max(0, request.TageZahlungserinnerung);
        settings.GetStufe(Mahnstufe.Zahlungserinnerung).Gebuehr = request.GebuehrZahlungserinnerung;
        settings.GetStufe(Mahnstufe.Mahnung1).TageNachFaelligkeit = Math.Max(0, request.TageMahnung1);
        settings.GetStufe(Mahnstufe.Mahnung1).Gebuehr = request.GebuehrMahnung1;
        settings.GetStufe(Mahnstufe.Mahnung2).TageNachFaelligkeit = Math.Max(0, request.TageMahnung2);
        settings.GetStufe(Mahnstufe.Mahnung2).Gebuehr = request.GebuehrMahnung2;
        settings.GetStufe(Mahnstufe.Mahnung3).TageNachFaelligkeit = Math.Max(0, request.TageMahnung3);
        settings.GetStufe(Mahnstufe.Mahnung3).Gebuehr = request.GebuehrMahnung3;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one case per open, overdue invoice with a configured next stage. The stages are
    /// looked up by their Stufe, so a policy listing the same stage twice makes ToDictionary throw.
    /// </summary>
    private async Task<IReadOnlyList<MahnfallDto>> EvaluateCasesAsync(MahnPolicyEinstellungen settings, decimal basiszinsProzent, DateOnly today, bool filterDueOnly, CancellationToken ct)
    {
        var stufenByType = settings.Stufen
            .OrderBy(s => s.TageNachFaelligkeit)
            .ToDictionary(s => s.Stufe);

        var rechnungen = await _db.Rechnungen
            .AsNoTracking()
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .Where(r => r.Status != RechnungsStatus.Bezahlt && r.Status != RechnungsStatus.Storniert)
            .Where(r => !r.Mahnstopp)
            .ToListAsync(ct);

        // Notices are loaded in a second query, filtered by the invoice ids from the first. This
        // keeps the invoice query free of a fourth Include.
        var rechnungIds = rechnungen.Select(r => r.Id).ToList();
        var mahnungen = await _db.Mahnungen
            .AsNoTracking()
            .Where(m => rechnungIds.Contains(m.RechnungId))
            .ToListAsync(ct);

        // The latest notice per invoice is chosen by date, and by Id when two share a date. Its
        // stage decides the next stage.
        var letzteMahnungen = mahnungen
            .GroupBy(m => m.RechnungId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(m => m.Datum).ThenByDescending(m => m.Id).First());

        // Counts notices per invoice and stage. The count reported is how many notices of the
        // upcoming stage already exist.
        var mahnungsnummern = mahnungen
            .GroupBy(m => (m.RechnungId, m.Stufe))
            .ToDictionary(g => g.Key, g => g.Count());

        var result = new List<MahnfallDto>();

        foreach (var rechnung in rechnungen)
        {
            var offenerBetragRaw = _saldoService.GetOffenerBetrag(rechnung);
            // A balance of zero cents is not dunned. A negative balance is kept and turned
            // positive by Abs below.
            if (offenerBetragRaw.Cents == 0)
                continue;

            var offenerBetrag = offenerBetragRaw.Abs();

            var effektivesFaelligkeitsdatum = rechnung.EffektivesFaelligkeitsdatum;
            // Whole days between the effective due date and the reference date. Example: due on
            // day number 100 with today at 110 gives 10. Today at 100 or earlier gives 0, and the
            // invoice is skipped.
            var tageUeberfaellig = Math.Max(0, today.DayNumber - effektivesFaelligkeitsdatum.DayNumber);
            if (tageUeberfaellig <= 0)
                continue;

            letzteMahnungen.TryGetValue(rechnung.Id, out var letzteMahnung);

            // The stage follows from the last recorded notice, not from rechnung.Mahnstufe. An
            // invoice already at Mahnung3 keeps getting Mahnung3 as its next stage.
            var naechsteStufe = GetNaechsteMahnstufe(letzteMahnung?.Stufe);
            if (!stufenByType.TryGetValue(naechsteStufe, out var stufeEinstellung))
                continue;

            // The next stage becomes due a set number of days after the effective due date. With a
            // due day of 100 and TageNachFaelligkeit 14, faelligAb is day 114, so istFaellig is
            // true from day 114 onward.
            var faelligAb = effektivesFaelligkeitsdatum.AddDays(stufeEinstellung.TageNachFaelligkeit);
            var istFaellig = today.DayNumber >= faelligAb.DayNumber;
            if (filterDueOnly && !istFaellig)
                continue;

            var mahngebuehr = stufeEinstellung.Gebuehr;

            var isB2B = IsB2B(rechnung);
            // A rate stored for the customer type wins. Without one, the legal rate has the stored
            // base rate swapped for the one passed in. Example: legal 10, stored base 2 and passed
            // base 3 give 11.
            decimal verzugszinsProzent = (isB2B ? settings.VerzugszinsHandelProzent : settings.VerzugszinsVerbraucherProzent)
                ?? settings.GesetzlicherVerzugszinsProzent(isB2B) - settings.BasiszinsProzent + basiszinsProzent;
            // Interest runs over all overdue days since the due date, not only since the last
            // notice.
            var verzugszins = CalculateVerzugszins(offenerBetrag, verzugszinsProzent, tageUeberfaellig);

            mahnungsnummern.TryGetValue((rechnung.Id, naechsteStufe), out var anzahlBisherigerMahnungen);

            result.Add(new MahnfallDto
            {
                RechnungId = rechnung.Id,
                KundeId = rechnung.KundeId,
                AktuelleMahnstufe = rechnung.Mahnstufe,
                Rechnungsnummer = rechnung.Rechnungsnummer,
                Rechnungsdatum = rechnung.Datum,
                Faelligkeitsdatum = effektivesFaelligkeitsdatum,
                TageUeberfaellig = tageUeberfaellig,
                Kunde = string.IsNullOrWhiteSpace(rechnung.Kundenname) ? AppText.Get("Common_OhneKunde") : rechnung.Kundenname,
                KundeAdresseZeile1 = BuildKundeAdresseZeile1(rechnung),
                KundeAdresseZeile2 = BuildKundeAdresseZeile2(rechnung),
                KundeAdresseZeile3 = BuildKundeAdresseZeile3(rechnung),
                OffenerBetrag = offenerBetrag,
                NaechsteMahnstufe = naechsteStufe,
                Mahngebuehr = (Money)mahngebuehr,
                BisherigeMahngebuehren = SumBisherigeMahngebuehren(mahnungen, rechnung.Id, naechsteStufe),
                VerzugszinsProzent = verzugszinsProzent,
                VerzugszinsBetrag = verzugszins,
                LetzteMahnungAm = letzteMahnung?.Datum,
                BisherigeMahnungenZurNaechstenStufe = anzahlBisherigerMahnungen,
                KundeTyp = isB2B ? "B2B" : "B2C",
                FaelligAb = faelligAb,
                IstFaelligAmStichtag = istFaellig
            });
        }

        // Most overdue cases come first, then the earlier due date, then the invoice number, so
        // the order stays the same from run to run.
        return result
            .OrderByDescending(x => x.TageUeberfaellig)
            .ThenBy(x => x.Faelligkeitsdatum)
            .ThenBy(x => x.Rechnungsnummer)
            .ToList();
    }

    /// <summary>
    /// Adds up the fees of every earlier notice for this invoice whose stage ranks below the next
    /// stage, repeats included. Example: with Mahnung2 next, two reminders at 5 and one Mahnung1 at
    /// 10 give 20. Notices without a fee are skipped.
    /// </summary>
    private static Money SumBisherigeMahngebuehren(IReadOnlyList<Mahnung> mahnungen, Guid rechnungId, Mahnstufe naechsteStufe)
    {
        var sum = new Money(0);
        foreach (var item in mahnungen)
        {
            if (item.RechnungId != rechnungId)
                continue;

            if (item.Gebuehr.HasValue && IstVorstufe(item.Stufe, naechsteStufe))
                sum += item.Gebuehr.Value;
        }
        return sum;
    }

    private static bool IstVorstufe(Mahnstufe kandidat, Mahnstufe naechsteStufe)
    {
        if (kandidat == naechsteStufe)
            return false;

        return StufeOrdinal(kandidat) < StufeOrdinal(naechsteStufe);
    }

    /// <summary>
    /// Any stage not listed here ranks as 0, the same as Zahlungserinnerung.
    /// </summary>
    private static int StufeOrdinal(Mahnstufe stufe) => stufe switch
    {
        Mahnstufe.Zahlungserinnerung => 0,
        Mahnstufe.Mahnung1 => 1,
        Mahnstufe.Mahnung2 => 2,
        Mahnstufe.Mahnung3 => 3,
        _ => 0
    };

    /// <summary>
    /// The invoice's own billing address wins over the customer's postal address. Blank parts are
    /// dropped, so a missing house number leaves no trailing space.
    /// </summary>
    private static string BuildKundeAdresseZeile1(Rechnung rechnung)
    {
        var adresse = rechnung.Rechnungsadresse ?? rechnung.Kunde?.Postadresse;
        if (adresse == null) return string.Empty;
        var strasse = adresse.Strasse ?? string.Empty;
        var hausnummer = adresse.Hausnummer ?? string.Empty;
        return string.Join(" ", new[] { strasse, hausnummer }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    private static string BuildKundeAdresseZeile2(Rechnung rechnung)
    {
        var adresse = rechnung.Rechnungsadresse ?? rechnung.Kunde?.Postadresse;
        if (adresse == null) return string.Empty;
        var plz = adresse.Plz ?? string.Empty;
        var ort = adresse.Ort ?? string.Empty;
        return string.Join(" ", new[] { plz, ort }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    private static string BuildKundeAdresseZeile3(Rechnung rechnung)
    {
        var adresse = rechnung.Rechnungsadresse ?? rechnung.Kunde?.Postadresse;
        return adresse?.Land ?? string.Empty;
    }

    /// <summary>
    /// Loads the invoice with tracking, so the stage and timestamp set below are saved in the same
    /// SaveChangesAsync call as the new notice. The stage is taken from the request as given and is
    /// not checked against the policy order. The checks run in a fixed order: missing invoice,
    /// dunning stop, zero balance, then not yet overdue.
    /// </summary>
    public async Task<Mahnung> CreateMahnungAsync(CreateMahnungRequest request, CancellationToken ct = default)
    {
        EnsurePro("Mahnung erstellen");
        if (request == null) throw new ArgumentNullException(nameof(request));

        var rechnung = await _db.Rechnungen
            .Include(r => r.Kunde)
            .Include(r => r.Positionen)
            .Include(r => r.ZahlungsZuordnungen)
            .FirstOrDefaultAsync(r => r.Id == request.RechnungId, ct)
            ?? throw new InvalidOperationException(AppText.Get("Rechnung_Error_NotFound"));

        if (rechnung.Mahnstopp)
            throw new InvalidOperationException(AppText.Get("Mahn_Error_MahnstoppAktiv"));

        var offenerBetragRaw = _saldoService.GetOffenerBetrag(rechnung);
        if (offenerBetragRaw.Cents == 0)
            throw new InvalidOperationException(AppText.Get("Mahn_Error_KeinOffenerBetrag"));

        var offenerBetrag = offenerBetragRaw.Abs();

        // A missing date means today, and the overdue days are counted up to that date.
        var datum = request.Datum ?? DateOnly.FromDateTime(DateTime.Today);
        var effektivesFaelligkeitsdatum = rechnung.EffektivesFaelligkeitsdatum;
        var tageUeberfaellig = Math.Max(0, datum.DayNumber - effektivesFaelligkeitsdatum.DayNumber);
        if (tageUeberfaellig <= 0)
            throw new InvalidOperationException(AppText.Get("Mahn_Error_NichtUeberfaellig"));

        var settings = GetMahnPolicySettings();
        var isB2B = IsB2B(rechnung);
        // The rate comes from the stored policy through BerechneVerzugszinsProzent, not from the
        // per-type override and base-rate swap used in EvaluateCasesAsync.
        decimal verzugszinsProzent = settings.BerechneVerzugszinsProzent(isB2B);
        var verzugszins = CalculateVerzugszins(offenerBetrag, verzugszinsProzent, tageUeberfaellig);
        var mahngebuehr = GetMahngebuehr(settings, request.Stufe);

        var mahnung = new Mahnung
        {
            RechnungId = rechnung.Id,
            Stufe = request.Stufe,
            Datum = datum,
            Gebuehr = mahngebuehr,
            Verzugszins = verzugszinsProzent,
            VerzugszinsBetrag = verzugszins,
            Text = string.IsNullOrWhiteSpace(request.Text)
                ? $"{request.Stufe}: Offener Betrag {offenerBetrag.ToDecimal():0.00} EUR, Verzugszins {verzugszins.ToDecimal():0.00} EUR."
                : request.Text,
            Versandart = request.Versandart,
            Notiz = request.Notiz
        };

        // Adding the notice and raising the invoice's stage happen together, so the notice and the
        // invoice's stage are stored in one save.
        _db.Mahnungen.Add(mahnung);
        rechnung.Mahnstufe = request.Stufe;
        rechnung.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        return mahnung;
    }

    /// <summary>
    /// Requests run one after another, each with its own save, because a DbContext does not allow
    /// parallel operations. If one request throws, the notices already created stay saved and the
    /// exception propagates.
    /// </summary>
    public async Task<IReadOnlyList<Mahnung>> CreateMahnungenAsync(IReadOnlyList<CreateMahnungRequest> requests, CancellationToken ct = default)
    {
        EnsurePro("Mahnungen erstellen");
        if (requests == null) throw new ArgumentNullException(nameof(requests));

        var created = new List<Mahnung>(requests.Count);
        foreach (var request in requests)
        {
            created.Add(await CreateMahnungAsync(request, ct));
        }

        return created;
    }

    /// <summary>
    /// The reference date is fixed once and used both for the evaluation and as the date of every
    /// created notice. Only due cases become requests.
    /// </summary>
    public async Task<IReadOnlyList<Mahnung>> CreateDueMahnungenAsync(DateOnly? asOfDate = null, MahnVersandart versandart = MahnVersandart.Unspecified, CancellationToken ct = default)
    {
        EnsurePro("Mahnlauf");
        var settings = GetMahnPolicySettings();
        var stichtag = asOfDate ?? DateOnly.FromDateTime(DateTime.Today);
        var cases = await EvaluateCasesAsync(settings, settings.BasiszinsProzent, stichtag, filterDueOnly: true, ct);
        var requests = cases
            .Select(c => new CreateMahnungRequest
            {
                RechnungId = c.RechnungId,
                Stufe = c.NaechsteMahnstufe,
                Datum = stichtag,
                BasiszinsProzent = settings.BasiszinsProzent,
                Versandart = versandart,
                Notiz = $"Automatische Mahnung erstellt am {DateTime.Now:yyyy-MM-dd HH:mm}."
            })
            .ToList();

        // With nothing due, this returns an empty array without going through
        // CreateMahnungenAsync.
        if (requests.Count == 0)
            return Array.Empty<Mahnung>();

        return await CreateMahnungenAsync(requests, ct);
    }

    /// <summary>
    /// No earlier notice starts at Zahlungserinnerung. Mahnung3 and any unlisted stage both lead to
    /// Mahnung3.
    /// </summary>
    private static Mahnstufe GetNaechsteMahnstufe(Mahnstufe? letzteStufe)
    {
        return letzteStufe switch
        {
            null => Mahnstufe.Zahlungserinnerung,
            Mahnstufe.Zahlungserinnerung => Mahnstufe.Mahnung1,
            Mahnstufe.Mahnung1 => Mahnstufe.Mahnung2,
            Mahnstufe.Mahnung2 => Mahnstufe.Mahnung3,
            _ => Mahnstufe.Mahnung3
        };
    }

    private static Money GetMahngebuehr(MahnPolicyEinstellungen settings, Mahnstufe stufe)
    {
        return Money.FromDecimal(settings.GetStufe(stufe).Gebuehr);
    }

    /// <summary>
    /// Simple interest on a 365-day year, with no compounding. Example: 1000.00 at 5 percent for 73
    /// days gives 1000 × 0.05 × 73 / 365 = 10.00 before Money.FromDecimal converts it.
    /// </summary>
    private static Money CalculateVerzugszins(Money offenerBetrag, decimal verzugszinsProzent, int tageUeberfaellig)
    {
        decimal prozentsatz = verzugszinsProzent / 100m;
        var verzugszins = offenerBetrag.ToDecimal() * prozentsatz * tageUeberfaellig / 365m;
        return Money.FromDecimal(verzugszins);
    }

    /// <summary>
    /// A VAT id on the invoice, or else on the customer's tax data, marks a business customer.
    /// Without either, the customer counts as a consumer.
    /// </summary>
    private static bool IsB2B(Rechnung rechnung)
    {
        if (!string.IsNullOrWhiteSpace(rechnung.KundenUstId))
            return true;

        return !string.IsNullOrWhiteSpace(rechnung.Kunde?.Steuerangaben?.UstId);
    }

    /// <summary>
    /// EnsureMahnwesenDefaults runs before every read, so the GetStufe calls elsewhere read the
    /// policy only after that step.
    /// </summary>
    private MahnPolicyEinstellungen GetMahnPolicySettings()
    {
        _db.EigeneDaten.EnsureMahnwesenDefaults();
        return _db.EigeneDaten.MahnPolicy;
    }

    private static MahnPolicyDto ToDto(MahnPolicyEinstellungen settings)
    {
        var zer = settings.GetStufe(Mahnstufe.Zahlungserinnerung);
        var mg1 = settings.GetStufe(Mahnstufe.Mahnung1);
        var mg2 = settings.GetStufe(Mahnstufe.Mahnung2);
        var mg3 = settings.GetStufe(Mahnstufe.Mahnung3);

        return new MahnPolicyDto
        {
            BasiszinsProzent = settings.BasiszinsProzent,
            TageZahlungserinnerung = zer.TageNachFaelligkeit,
            GebuehrZahlungserinnerung = zer.Gebuehr,
            TageMahnung1 = mg1.TageNachFaelligkeit,
            GebuehrMahnung1 = mg1.Gebuehr,
            TageMahnung2 = mg2.TageNachFaelligkeit,
            GebuehrMahnung2 = mg2.Gebuehr,
            TageMahnung3 = mg3.TageNachFaelligkeit,
            GebuehrMahnung3 = mg3.Gebuehr
        };
    }
}
