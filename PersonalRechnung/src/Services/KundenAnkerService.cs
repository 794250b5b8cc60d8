using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Stammdaten; // naher Dubletten-Match ueber TextNormierung
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

/// <summary>
/// Kernstueck der KUNDEN-ANKER-Logik: Jedes Dokument, das den Debitor anlegt oder
/// bestaetigt, haengt sich an genau EINE stabile, nummerierte Kundentabelle-Zeile:
/// den Anker. <see cref="SicherstelleAnkerAsync"/> ist diese eine Stelle, die den Anker
/// entweder weiterverwendet oder neu anlegt:
/// <list type="bullet">
///   <item>vorhandenen Kunden nicht erneut anlegen -- ein naher Duplikat-Treffer
///   (<b>gleicher Name + gleicher Ort</b>) gilt als Bestand und wird wiederverwendet;</item>
///   <item>ohne Treffer: Neuanlage mit der naechsten Kundennummer aus dem
///   <see cref="KundenNummerService"/>.</item>
/// </list>
/// Kein MessageBox-/Avalonia-Aufruf hier.
/// </summary>
public sealed class KundenAnkerService
{
    private readonly RechnungDbContext _db;

    public KundenAnkerService(RechnungDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Stellt den Anker fuer ein Dokument sicher und gibt dessen stabile
    /// <see cref="Kunde.Id"/> zurueck (NIE die fachliche Nummer). Ohne Kundennamen wird
    /// <see cref="Guid.Empty"/> zurueckgegeben. Ein neu angelegter Anker wird sofort
    /// gespeichert.
    /// </summary>
    public async Task<Guid> SicherstelleAnkerAsync(
        string? kundenname,
        Adresse? rechnungsadresse,
        CancellationToken ct = default)
    {
        // The trimmed name is what a new anchor stores. A null or whitespace-only name returns
        // Guid.Empty and writes nothing.
        var name = kundenname?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return Guid.Empty;

        var namens = TextNormierung.NormName(name!);
        // An empty normalized place skips the duplicate search, so every such call creates a new
        // anchor.
        var ort = TextNormierung.NormOrt(rechnungsadresse?.Plz, rechnungsadresse?.Ort);
        // Nur nach Bestand suchen, wenn der Ort verlaesslich vorliegt.
        if (ort.Length > 0)
        {
            // Naher Dubletten-Match: GLEICHER Name + GLEICHER Ort -> Anker des Treffers
            // wiederverwenden. Bei mehrfachem Treffer gilt der erste.
            var kandidaten = await _db.Kunden
                .AsNoTracking()
                .Where(k => !string.IsNullOrWhiteSpace(k.Name))
                .Select(k => new { k.Id, k.Name, k.Postadresse })
                .ToListAsync(ct);

            // Matching runs in memory over every named customer. It uses the same normalization as
            // the input, so both sides are compared under equal rules.
            foreach (var kd in kandidaten)
            {
                if (TextNormierung.NormName(kd.Name) != namens) continue;
                var kdOrt = TextNormierung.NormOrt(kd.Postadresse?.Plz, kd.Postadresse?.Ort);
                if (kdOrt == ort)
                    return kd.Id;
            }
        }

        // A customer number is drawn only here, after no match was found, so reusing an anchor
        // uses up no number.
        var nummer = await new KundenNummerService(_db).GetNextKundenNummerAsync();
        var neu = new Kunde
        {
            Kundennummer = nummer,
            Name = name!,
            Postadresse = KopiereAdresse(rechnungsadresse),
            IstAnker = true
        };
        _db.Kunden.Add(neu);
        await _db.SaveChangesAsync(ct);
        return neu.Id;
    }

    /// <summary>
    /// The anchor gets its own address object instead of sharing the caller's. Missing text fields
    /// become empty strings, and Land is taken as is.
    /// </summary>
    private static Adresse KopiereAdresse(Adresse? quelle)
    {
        if (quelle is null)
            return new Adresse();
        return new Adresse
        {
            Strasse = quelle.Strasse ?? string.Empty,
            Hausnummer = quelle.Hausnummer ?? string.Empty,
            Plz = quelle.Plz ?? string.Empty,
            Ort = quelle.Ort ?? string.Empty,
            Land = quelle.Land
        };
    }
}
