using System;
using System.Collections.Generic;
using System.Linq;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Offener Posten der Forderung: Rechnungsrest oder eine mahnungsbezogene
/// Nebenforderung (Mahngebühr, aufgelaufener Verzugszins).
/// </summary>
public sealed record OffenerPosten(Guid Id, OffenerPostenArt Art, string Bezeichnung, Money Betrag)
{
    /// <summary>Nebenforderung (kein Rechnungsrest)?</summary>
    public bool IstNebenforderung => Art != OffenerPostenArt.Rechnungsrest;
}

/// <summary>
/// Verteilungsanteil eines Zahlungseingangs auf einen offenen Posten.
/// </summary>
public sealed record VerteilungsAnteil(Guid PostenId, Money Betrag);

/// <summary>
/// Offene-Posten-Berechnung: Forderung = Rechnungsrest +
/// mahnungsbezogene Nebenforderungen (Gebühr und aufgelaufener Verzugszins je Stufe).
/// </summary>
public static class OffenePosten
{
    /// <summary>
    /// Baut die offenen Posten: je Mahnung (nach Stufe geordnet) einen Posten für die
    /// Mahngebühr und einen für den Verzugszins, jeweils nur bei Betrag &gt; 0; danach
    /// der Rechnungsrest, falls positiv.
    /// </summary>
    /// <param name="rechnungsRest">Offener Rechnungsbetrag (≤ 0 = keine offene Forderung).</param>
    /// <param name="rechnungsnummer">Für die Bezeichnung des Restpostens („Rechnungsrest R-…").</param>
    /// <param name="mahnungen">Mahnungen der Rechnung.</param>
    public static IReadOnlyList<OffenerPosten> Berechne(
        Money rechnungsRest,
        string rechnungsnummer,
        IEnumerable<Mahnung>? mahnungen)
    {
        var posten = new List<OffenerPosten>();

        if (mahnungen is not null)
        {
            // OrderBy is stable, so notices of the same level keep their input order. This list
            // order is also the order in which Verteile pays off the Nebenforderungen.
            foreach (var mahnung in mahnungen.OrderBy(m => Mahnstufen.Ordinal(m.Stufe)))
            {
                // A missing, zero or negative fee creates no posten.
                if (mahnung.Gebuehr is { Cents: > 0 } gebuehr)
                    posten.Add(new OffenerPosten(mahnung.Id, OffenerPostenArt.Mahngebuehr,
                        "Mahngebühr " + Mahnstufen.Bezeichnung(mahnung.Stufe),
                        gebuehr));

                // Fee and interest posten share the Mahnung's Id, so a VerteilungsAnteil cannot
                // tell them apart by PostenId.
                if (mahnung.VerzugszinsBetrag is { Cents: > 0 } zins)
                    posten.Add(new OffenerPosten(mahnung.Id, OffenerPostenArt.Verzugszins,
                        "Verzugszinsen " + Mahnstufen.Bezeichnung(mahnung.Stufe),
                        zins));
            }
        }

        // An overpaid or settled invoice (rest ≤ 0) adds no posten. Guid.Empty marks the rest
        // posten because it belongs to no Mahnung.
        if (rechnungsRest.Cents > 0)
            posten.Add(new OffenerPosten(Guid.Empty, OffenerPostenArt.Rechnungsrest,
                "Rechnungsrest " + rechnungsnummer, rechnungsRest));

        return posten;
    }

    /// <summary>Σ aller offenen Posten (Forderung gesamt).</summary>
    public static Money Gesamtforderung(IReadOnlyList<OffenerPosten> posten)
        => posten.Aggregate(new Money(0), (sum, p) => sum + p.Betrag);

    /// <summary>
    /// Verteilt einen Zahlungseingang auf die offenen Posten. Mit
    /// <paramref name="erstNebenforderungen"/> werden Nebenforderungen vor dem
    /// Rechnungsrest belegt, sonst der Rechnungsrest zuerst. Jeder Posten wird
    /// höchstens bis zu seinem Betrag belegt; ein Überschuss (Zahlung &gt; Forderung)
    /// bleibt unverteilt.
    /// </summary>
    public static IReadOnlyList<VerteilungsAnteil> Verteile(
        Money eingang,
        IReadOnlyList<OffenerPosten> posten,
        bool erstNebenforderungen = true)
    {
        var anteile = new List<VerteilungsAnteil>();
        var rest = eingang.Cents;
        // A non-positive payment or an empty list yields no shares.
        if (rest <= 0 || posten.Count == 0) return anteile;

        // The sort key is 0 or 1 only. Since OrderBy is stable, each group keeps the order from
        // Berechne.
        foreach (var p in posten
                     .OrderBy(p => erstNebenforderungen
                         ? (p.Art == OffenerPostenArt.Rechnungsrest ? 1 : 0)
                         : (p.IstNebenforderung ? 1 : 0))
                     .ToList())
        {
            if (rest <= 0) break;
            // Example: a payment of 5000 cents with fee 500, interest 120 and rest 10000,
            // Nebenforderungen first, gives 500, 120 and 4380. Any excess over the total stays in
            // `rest` and is not returned.
            var teil = Math.Min(p.Betrag.Cents, rest);
            // Skips posten with a non-positive amount.
            if (teil <= 0) continue;
            anteile.Add(new VerteilungsAnteil(p.Id, new Money(teil)));
            rest -= teil;
        }
        return anteile;
    }
}
