/*
 * Proposes customers and articles from invoices that have no customer, then creates them and links
 * the invoices and positions to them. LadeRelevanteRechnungenAsync loads the candidates untracked,
 * and ErstellePlanAsync groups them into a preview without writing anything. KundeAnlegenAsync and
 * ArtikelAnlegenAsync each save the new record first, then reload the sources by id and set the
 * foreign key. UebernehmenAsync runs these creations one after another. Running numbers are
 * derived from the highest existing K or A number, and a completeness score picks the best address
 * in several places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;
using PersonalRechnung.Core.Stammdaten;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

public sealed class StammdatenUebernahmeService
{
    /// <summary>
    /// The single context that is used for both reads and writes, so every SaveChangesAsync here
    /// also flushes any other pending changes it tracks.
    /// </summary>
    private readonly RechnungDbContext _db;

    public StammdatenUebernahmeService(RechnungDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Rechnungen ohne Kundenzuordnung, deren Status weder 4 noch 5 ist – inkl. weich gelöschter
    /// (globale Soft-Delete-Filter deaktiviert) und inkl. Positionen.
    /// </summary>
    public async Task<IReadOnlyList<Rechnung>> LadeRelevanteRechnungenAsync(CancellationToken ct = default)
    {
        // IgnoreQueryFilters brings in soft-deleted invoices, and AsNoTracking returns detached
        // entities. That is why the linking methods reload each invoice by id instead of editing
        // these objects.
        var liste = await _db.Rechnungen
            .IgnoreQueryFilters()
            .Include(r => r.Positionen)
            .AsNoTracking()
            .Where(r => (r.KundeId == null || r.KundeId == Guid.Empty)
                        && ((int)r.Status != 5)
                        && ((int)r.Status != 4))
            .ToListAsync(ct);

        // The extra relevance check runs in memory on the already loaded list, after the database
        // filter on customer and status.
        return liste.Where(KundenExtraktion.IstUebernahmeRelevant).ToList();
    }

    /// <summary>
    /// Berechnet den Übernahme-Vorschlag (ohne DB-Schreiben).
    /// </summary>
    public async Task<UebernahmePlan> ErstellePlanAsync(CancellationToken ct = default)
    {
        // Reads only. No Add or SaveChangesAsync happens on this path.
        var relevante = await LadeRelevanteRechnungenAsync(ct);

        var kundenVorschlaege = new List<KundenUebernahmeVorschlag>();
        foreach (var gruppe in StammdatenAbleitung.KundenGruppen(relevante, 1))
        {
            kundenVorschlaege.Add(KundenVorschlagAusGruppe(gruppe));
        }

        // A null Positionen collection counts as empty. This lets invoices loaded without
        // positions still flow through.
        var alleRechnungspositionen = relevante.SelectMany(r => r.Positionen ?? []).ToList();
        var artikelVorschlaege = new List<ArtikelUebernahmeVorschlag>();
        foreach (var gruppe in StammdatenAbleitung.ArtikelGruppen(alleRechnungspositionen, 1))
        {
            artikelVorschlaege.Add(ArtikelVorschlagAusGruppe(gruppe));
        }

        return new UebernahmePlan(kundenVorschlaege, artikelVorschlaege);
    }

    /// <summary>
    /// Expects a non-empty group, because First throws on an empty one.
    /// </summary>
    private static KundenUebernahmeVorschlag KundenVorschlagAusGruppe(IReadOnlyList<Rechnung> gruppe)
    {
        // The invoice with the most filled address fields wins, and among equals the newest date
        // wins. For example, scores 3, 5 and 5 with the 5s dated in March and May pick the May
        // invoice.
        var basis = gruppe
            .OrderByDescending(r => Vollstaendigkeit(r.Rechnungsadresse))
            .ThenByDescending(r => r.Datum)
            .First();

        // Case-insensitive distinct, so "Meier" and "MEIER" count as one name. The alphabetical
        // order makes the first entry the fallback name.
        var namen = gruppe
            .Select(r => r.Kundenname)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var ort = OrtAus(basis.Rechnungsadresse);

        // Only a null name on the base invoice falls back to the alphabetically first name, and
        // then to an empty string.
        return new KundenUebernahmeVorschlag(
            Name: basis.Kundenname ?? namen.FirstOrDefault() ?? string.Empty,
            Ort: ort,
            Namen: namen,
            IstDublette: gruppe.Count > 1,
            Quellen: gruppe);
    }

    private static ArtikelUebernahmeVorschlag ArtikelVorschlagAusGruppe(IReadOnlyList<Position> gruppe)
    {
        // Same distinct and sorted treatment as customer names. The first entry becomes the
        // proposed designation.
        var bezeichnungen = gruppe
            .Select(p => p.Bezeichnung)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(b => b, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Takes the first non-blank unit in group order. It stays null if none exists.
        var einheit = gruppe
            .Select(p => p.Einheit)
            .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));

        return new ArtikelUebernahmeVorschlag(
            Bezeichnung: bezeichnungen.FirstOrDefault() ?? string.Empty,
            Einheit: einheit,
            Bezeichnungen: bezeichnungen,
            IstDublette: gruppe.Count > 1,
            Quellen: gruppe);
    }

    private static string? OrtAus(Adresse adresse)
    {
        if (adresse is null) return null;
        // Missing parts collapse cleanly. With Plz " 12345 " and Ort null this gives "12345", and
        // with both null it gives "", which is returned as null.
        var plzOrt = (adresse.Plz?.Trim() + " " + adresse.Ort?.Trim()).Trim();
        return string.IsNullOrWhiteSpace(plzOrt) ? null : plzOrt;
    }

    // ------------------------------ Anlegen -----------------------------

    /// <summary>
    /// Legt aus einer Gruppe von Quell-Rechnungen einen neuen Kunden an und
    /// verknüpft alle Quell-Rechnungen mit diesem Kunden. Die Kundennummer
    /// folgt auf die höchste vorhandene Kundennummer (K00001 …).
    /// </summary>
    public async Task<Kunde> KundeAnlegenAsync(
        IReadOnlyList<Rechnung> quellen,
        string? vorgeschlagenerName = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(quellen);
        if (quellen.Count == 0)
            throw new InvalidOperationException("Kunden-Übernahme ohne Quell-Rechnungen.");

        // Null addresses are dropped. Ties in completeness are broken by the Plz string in
        // descending order. If every address is null, KopiereAdresse later gets null and returns
        // an empty Adresse.
        var besteAdresse = quellen
            .Select(r => r.Rechnungsadresse)
            .Where(a => a is not null)
            .OrderByDescending(a => Vollstaendigkeit(a!))
            .ThenByDescending(a => a!.Plz)
            .FirstOrDefault();

        // Computed from the numbers already stored when this call runs.
        var kundennummer = await NaechsteKundennummerAsync(ct);

        // Name order is the suggested name, then the first non-blank invoice customer name, then
        // the literal "Kunde".
        var kunde = new Kunde
        {
            Kundennummer = kundennummer,
            Name = !string.IsNullOrWhiteSpace(vorgeschlagenerName)
                ? vorgeschlagenerName!
                : quellen.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Kundenname))?.Kundenname ?? "Kunde",
            Postadresse = KopiereAdresse(besteAdresse),
        };

        // Steuerangaben aus dem Quell-Bestand (falls vorhanden)
        var ustId = quellen
            .Select(r => r.KundenUstId)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        // Steuerangaben is only set when some source invoice has a non-blank VAT id. Otherwise it
        // keeps its default.
        if (!string.IsNullOrWhiteSpace(ustId))
        {
            kunde.Steuerangaben = new Steuerangaben { UstId = ustId! };
        }

        // The customer is saved before linking, so it exists when the invoices reference it. The
        // two saves are separate, so if linking fails the new customer stays stored.
        _db.Kunden.Add(kunde);
        await _db.SaveChangesAsync(ct);

        // Invoices that already have a customer are skipped during linking, and that count is not
        // returned here.
        await VerknuepfeRechnungenAsync(quellen.Select(r => r.Id), kunde.Id, ct);

        return kunde;
    }

    /// <summary>
    /// Bequem-Helfer für die Präsentationsschicht: Aufruf direkt mit einem
    /// Zusammenführ-Vorschlag.
    /// </summary>
    public Task<Kunde> KundeAnlegenAsync(
        ZusammenfuehrVorschlag<Rechnung> vorschlag,
        CancellationToken ct = default)
        => KundeAnlegenAsync(
            quellen: vorschlag.Quellen.ToList(),
            vorgeschlagenerName: vorschlag.VorgeschlagenerName,
            ct: ct);

    /// <summary>
    /// Legt aus einer Gruppe von Quell-Rechnungspositionen einen Artikel an
    /// und verknüpft alle Quell-Positionen mit diesem Artikel.
    /// </summary>
    public async Task<Artikel> ArtikelAnlegenAsync(
        IReadOnlyList<Position> quellen,
        string? vorgeschlageneBezeichnung = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(quellen);
        if (quellen.Count == 0)
            throw new InvalidOperationException("Artikel-Übernahme ohne Quell-Positionen.");

        // Without a suggestion, the first position's Bezeichnung is used as is, even if it is
        // blank.
        var bezeichnung = string.IsNullOrWhiteSpace(vorgeschlageneBezeichnung)
            ? quellen.First().Bezeichnung
            : vorgeschlageneBezeichnung!;

        // Falls back to an empty string, whereas the plan preview leaves the unit null.
        var einheit = quellen.Select(p => p.Einheit).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))
                      ?? string.Empty;

        // The most frequent tax rate becomes the article category. With rates 19, 19 and 7 that is
        // 19. On a tie, the rate seen first in quellen wins, because groups keep first-appearance
        // order and the sort is stable.
        var steuersatz = quellen
            .GroupBy(p => p.Steuersatz)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

        // The price comes from the position whose invoice is newest. Positions without a loaded
        // Rechnung have a null date and sort last in this descending order.
        var standardpreis = quellen
            .OrderByDescending(p => p.Rechnung?.Datum)
            .Select(p => p.EinzelNetto)
            .FirstOrDefault();

        var artikelnummer = await NaechsteArtikelnummerAsync(ct);

        var artikel = new Artikel
        {
            Nummer = artikelnummer,
            Bezeichnung = bezeichnung,
            Einheit = einheit,
            Standardpreis = standardpreis,
            Kategorie = steuersatz,
        };

        // Same save-then-link order as for customers, with the same effect if linking fails.
        _db.Artikel.Add(artikel);
        await _db.SaveChangesAsync(ct);

        await VerknuepfePositionenAsync(quellen.Select(p => p.Id), artikel.Id, ct);

        return artikel;
    }

    /// <summary>
    /// Bequem-Helfer für die Präsentationsschicht: Aufruf direkt mit einem
    /// Zusammenführ-Vorschlag.
    /// </summary>
    public Task<Artikel> ArtikelAnlegenAsync(
        ZusammenfuehrVorschlag<Position> vorschlag,
        CancellationToken ct = default)
        => ArtikelAnlegenAsync(
            quellen: vorschlag.Quellen.ToList(),
            vorgeschlageneBezeichnung: vorschlag.VorgeschlagenerName,
            ct: ct);

    /// <summary>
    /// Übernimmt alle übergebenen Gruppen auf einmal: je Kunden-Gruppe wird ein
    /// Kunde, je Artikel-Gruppe ein Artikel angelegt, jeder Datensatz einzeln.
    /// </summary>
    public async Task<UebernahmeErgebnis> UebernehmenAsync(
        IReadOnlyList<IReadOnlyList<Rechnung>> kundenGruppen,
        IReadOnlyList<IReadOnlyList<Position>> artikelGruppen,
        CancellationToken ct = default)
    {
        // rechnungen and positionen add up group sizes, not the number actually linked. They can
        // be higher when sources were already assigned.
        int kunden = 0, artikel = 0, rechnungen = 0, positionen = 0;

        // A null list is treated as empty. Each group is created and saved on its own, so a
        // failure partway keeps the records created before it.
        foreach (var gruppe in kundenGruppen ?? Array.Empty<IReadOnlyList<Rechnung>>())
        {
            await KundeAnlegenAsync(gruppe, ct: ct);
            kunden++;
            rechnungen += gruppe.Count;
        }
        foreach (var gruppe in artikelGruppen ?? Array.Empty<IReadOnlyList<Position>>())
        {
            await ArtikelAnlegenAsync(gruppe, ct: ct);
            artikel++;
            positionen += gruppe.Count;
        }
        return new UebernahmeErgebnis(kunden, artikel, rechnungen, positionen);
    }

    // ------------------------- Vorhandene Kunden prüfen -----------------------

    /// <summary>
    /// Sucht für eine Kunden-Übernahmegruppe nach vorhandenen Kunden, die sehr
    /// wahrscheinlich derselbe Kunde sind — wörtlich oder als Schreibvariante.
    /// Gibt höchstens einen Treffer je vorhandenem Kunden zurück, exakte Treffer
    /// zuerst. Leer → es gibt keinen ähnlichen Kunden.
    /// </summary>
    public async Task<IReadOnlyList<KundenAbgleichsTreffer>> FindeAehnlicheVorhandeneKundenAsync(
        IReadOnlyList<Rechnung> quellen, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(quellen);
        if (quellen.Count == 0) return Array.Empty<KundenAbgleichsTreffer>();

        // Uses the same base-invoice choice as the plan preview, so the name compared here matches
        // the proposed name.
        var basis = quellen
            .OrderByDescending(r => Vollstaendigkeit(r.Rechnungsadresse))
            .ThenByDescending(r => r.Datum)
            .First();
        var name = basis.Kundenname ?? string.Empty;
        var ort = OrtAus(basis.Rechnungsadresse);
        // A blank name gives no matches and skips the database read.
        if (string.IsNullOrWhiteSpace(name)) return Array.Empty<KundenAbgleichsTreffer>();

        // Loads every customer, projected to id, name and address, and compares them in memory.
        var vorhandene = await _db.Kunden.AsNoTracking()
            .Select(k => new { k.Id, k.Name, k.Postadresse })
            .ToListAsync(ct);

        var beste = new List<KundenAbgleichsTreffer>();
        foreach (var k in vorhandene)
        {
            if (string.IsNullOrWhiteSpace(k.Name)) continue;
            // Builds "Plz Ort" like OrtAus, but returns an empty string instead of null when both
            // parts are missing, and null only when there is no address.
            string? kOrt = k.Postadresse is null
                ? null
                : (k.Postadresse.Plz?.Trim() + " " + k.Postadresse.Ort?.Trim()).Trim();

            // Each existing customer is checked as a single-entry candidate list. This yields at
            // most one hit per customer.
            var treffer = StammAbgleich
                .SucheAehnliche(name, ort, new[] { (k.Name, (string?)kOrt) }, 1);
            if (treffer.Count > 0)
            {
                var t = treffer[0];
                beste.Add(new KundenAbgleichsTreffer(k.Id, t.Name, t.Ort, t.IstExakt));
            }
        }

        // Exact matches come first, then the rest sorted by name case-insensitively.
        return beste
            .OrderBy(t => t.IstExakt ? 0 : 1)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Legt die Rechnungen der Quell-Gruppe dem <em>bereits vorhandenen</em>
    /// Kunden zu, statt einen neuen Datensatz anzulegen.
    /// </summary>
    public Task<int> RechnungenVorhandenemKundeZuordnenAsync(
        Guid kundeId, IReadOnlyList<Rechnung> quellen, CancellationToken ct = default)
        => VerknuepfeRechnungenAsync(quellen.Select(r => r.Id), kundeId, ct);

    /// <summary>
    /// Verknüpft die angegebenen Rechnungen mit dem Kunden. Die Rechnungen
    /// werden nachgeladen (auch weich gelöschte). Rechnungen, die schon einem
    /// Kunden zugeordnet sind, werden NICHT überschrieben.
    /// </summary>
    private async Task<int> VerknuepfeRechnungenAsync(IEnumerable<Guid> rechnungsIds, Guid kundeId, CancellationToken ct)
    {
        int anzahl = 0;
        // Duplicate ids are handled once. Each id costs one database query.
        foreach (var id in rechnungsIds.Distinct())
        {
            // The filter only finds invoices that are still without a customer, so existing
            // assignments are never overwritten. IgnoreQueryFilters lets soft-deleted invoices be
            // linked too.
            var r = await _db.Rechnungen.IgnoreQueryFilters().FirstOrDefaultAsync(r => r.Id == id && (r.KundeId == null || r.KundeId == Guid.Empty), ct);
            if (r is not null)
            {
                r.KundeId = kundeId;
                // Marks the foreign key as changed explicitly, so SaveChangesAsync writes it for
                // this tracked entity.
                _db.Entry(r).Property(nameof(Rechnung.KundeId)).IsModified = true;
                anzahl++;
            }
        }
        // One save covers all links. The return value counts only the invoices actually changed.
        await _db.SaveChangesAsync(ct);
        return anzahl;
    }

    /// <summary>
    /// Verknüpft die angegebenen Positionen mit dem Artikel. Positionen, die
    /// schon einem Artikel zugeordnet sind, werden NICHT überschrieben.
    /// </summary>
    private async Task<int> VerknuepfePositionenAsync(IEnumerable<Guid> positionsIds, Guid artikelId, CancellationToken ct)
    {
        int anzahl = 0;
        foreach (var id in positionsIds.Distinct())
        {
            // Finds only unassigned positions. Unlike the invoice lookup there is no
            // IgnoreQueryFilters, so any global filter on positions applies here.
            var p = await _db.Positionen.FirstOrDefaultAsync(p => p.Id == id && p.ArtikelId == null, ct);
            if (p is not null)
            {
                p.ArtikelId = artikelId;
                _db.Entry(p).Property(nameof(Position.ArtikelId)).IsModified = true;
                anzahl++;
            }
        }
        await _db.SaveChangesAsync(ct);
        return anzahl;
    }

    private async Task<string> NaechsteKundennummerAsync(CancellationToken ct)
    {
        const string prefix = "K";
        // Loads every customer number into memory to find the maximum.
        var bestehende = await _db.Kunden.Select(k => k.Kundennummer).ToListAsync(ct);

        int max = 0;
        foreach (var nr in bestehende)
        {
            if (string.IsNullOrWhiteSpace(nr)) continue;
            // Numbers with another prefix or a non-numeric rest are ignored. From "K00007", "k12",
            // "X5" and "Kabc" the maximum is 12.
            if (!nr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!int.TryParse(nr.Substring(prefix.Length).Trim(), out var n)) continue;
            if (n > max) max = n;
        }

        var neuer = max + 1;
        // Pads to at least five digits, so 13 becomes "K00013". Longer values keep their full
        // length, so 100000 becomes "K100000".
        var padding = Math.Max(5, neuer.ToString().Length);
        return prefix + neuer.ToString().PadLeft(padding, '0');
    }

    /// <summary>
    /// Same scheme as the customer numbers, with prefix "A" applied to article numbers.
    /// </summary>
    private async Task<string> NaechsteArtikelnummerAsync(CancellationToken ct)
    {
        const string prefix = "A";
        var bestehende = await _db.Artikel.Select(a => a.Nummer).ToListAsync(ct);

        int max = 0;
        foreach (var nr in bestehende)
        {
            if (string.IsNullOrWhiteSpace(nr)) continue;
            if (!nr.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!int.TryParse(nr.Substring(prefix.Length).Trim(), out var n)) continue;
            if (n > max) max = n;
        }

        var neuer = max + 1;
        var padding = Math.Max(5, neuer.ToString().Length);
        return prefix + neuer.ToString().PadLeft(padding, '0');
    }

    /// <summary>
    /// Scores 0 to 5, one point per non-blank field. A null address scores 0, so callers can pass
    /// missing addresses.
    /// </summary>
    private static int Vollstaendigkeit(Adresse adresse)
    {
        if (adresse is null) return 0;
        int punkte = 0;
        if (!string.IsNullOrWhiteSpace(adresse.Strasse)) punkte++;
        if (!string.IsNullOrWhiteSpace(adresse.Hausnummer)) punkte++;
        if (!string.IsNullOrWhiteSpace(adresse.Plz)) punkte++;
        if (!string.IsNullOrWhiteSpace(adresse.Ort)) punkte++;
        if (!string.IsNullOrWhiteSpace(adresse.Land)) punkte++;
        return punkte;
    }

    /// <summary>
    /// Null gives a fresh empty Adresse. Null text fields become empty strings, except Land, which
    /// is copied unchanged.
    /// </summary>
    private static Adresse KopiereAdresse(Adresse? quelle)
    {
        if (quelle is null) return new Adresse();
        return new Adresse
        {
            Strasse = quelle.Strasse ?? string.Empty,
            Hausnummer = quelle.Hausnummer ?? string.Empty,
            Plz = quelle.Plz ?? string.Empty,
            Ort = quelle.Ort ?? string.Empty,
            Land = quelle.Land,
        };
    }
}
