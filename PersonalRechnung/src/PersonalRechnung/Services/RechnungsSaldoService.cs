using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

/// <summary>
/// Berechnungsträger für den Zahlungsstatus einer Rechnung.
/// Der offene Betrag berücksichtigt normale Zahlungen (MahnungId = null);
/// Mahnzuordnungen (MahnungId != null) werden getrennt nach Posten summiert.
/// Teilzahlungen werden über mehrere Zuordnungen abgebildet und hier saldiert.
/// </summary>
public sealed class RechnungsSaldoService : IRechnungsSaldoService
{
    private readonly RechnungDbContext _db;

    public RechnungsSaldoService(RechnungDbContext db)
    {
        _db = db;
    }

    public Money GetBrutto(Rechnung rechnung) => rechnung.Brutto;

    public Money GetBereitsBezahlt(Rechnung rechnung)
    {
        var summe = new Money(0);
        foreach (var zuo in rechnung.ZahlungsZuordnungen)
        {
            // Only allocations without MahnungId reduce the invoice amount. Payments on dunning
            // fees or interest are summed separately.
            if (zuo.MahnungId == null)
                summe += zuo.Betrag;
        }
        return summe;
    }

    /// <summary>
    /// Summe der auf Mahngebühren-Posten zugeordneten Zahlungen:
    /// MahnungId != null UND (MahnPostenArt == null ODER MahnPostenArt == Mahngebuehr).
    /// </summary>
    public Money GetBereitsBezahltAufMahngebuehren(Rechnung rechnung)
    {
        var summe = new Money(0);
        foreach (var zuo in rechnung.ZahlungsZuordnungen)
        {
            // An allocation with MahnungId but no MahnPostenArt counts here, never under
            // Verzugszinsen.
            if (IstMahngebuehrZuordnung(zuo))
                summe += zuo.Betrag;
        }
        return summe;
    }

    /// <summary>
    /// Summe der auf Verzugszinsen-Posten zugeordneten Zahlungen.
    /// </summary>
    public Money GetBereitsBezahltAufVerzugszinsen(Rechnung rechnung)
    {
        var summe = new Money(0);
        foreach (var zuo in rechnung.ZahlungsZuordnungen)
        {
            if (zuo.MahnungId != null && zuo.MahnPostenArt == MahnNebenforderungArt.Verzugszinsen)
                summe += zuo.Betrag;
        }
        return summe;
    }

    /// <summary>
    /// Erkennt Mahngebühren-Zuordnungen.
    /// Eine Zuordnung mit MahnungId und OHNE Art-Marker gilt als Mahngebühr.
    /// </summary>
    private static bool IstMahngebuehrZuordnung(ZahlungsZuordnung z)
        => z.MahnungId != null
        && (z.MahnPostenArt == null || z.MahnPostenArt == MahnNebenforderungArt.Mahngebuehr);

    /// <summary>
    /// Example: Brutto 100.00 with payments of 60.00 and 40.00 gives zero. A 5.00 payment on a
    /// dunning fee does not change this.
    /// </summary>
    public Money GetOffenerBetrag(Rechnung rechnung)
        => GetBrutto(rechnung) - GetBereitsBezahlt(rechnung);

    public bool IsVollBezahlt(Rechnung rechnung)
        => GetOffenerBetrag(rechnung).IsZero;

    public async Task<Money> GetBruttoAsync(Guid rechnungId, CancellationToken ct = default)
    {
        var rechnung = await _db.Rechnungen
            .AsNoTracking()
            .Include(r => r.Positionen)
            .FirstOrDefaultAsync(r => r.Id == rechnungId, ct);
        // An unknown rechnungId gives 0, not an exception.
        return rechnung?.Brutto ?? new Money(0);
    }

    public async Task<Money> GetBereitsBezahltAsync(Guid rechnungId, CancellationToken ct = default)
    {
        var summe = await _db.ZahlungsZuordnungen
            .AsNoTracking()
            .Where(z => z.RechnungId == rechnungId && z.MahnungId == null)
            .SumAsync(z => (long?)z.Betrag.Cents, ct);
        return new Money(summe ?? 0);
    }

    public async Task<Money> GetOffenerBetragAsync(Guid rechnungId, CancellationToken ct = default)
    {
        // Brutto and payments come from two separate queries, not one snapshot. For an unknown id
        // the result is 0 minus any payments found.
        var brutto = await GetBruttoAsync(rechnungId, ct);
        var bezahlt = await GetBereitsBezahltAsync(rechnungId, ct);
        return brutto - bezahlt;
    }

    public async Task<bool> IsVollBezahltAsync(Guid rechnungId, CancellationToken ct = default)
    {
        var offen = await GetOffenerBetragAsync(rechnungId, ct);
        return offen.IsZero;
    }
}
