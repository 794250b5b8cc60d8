/*
 * Groups an invoice's per-position net amounts, after the overall discount, by tax rate and sums
 * the net base and tax for each rate. The result can be stored as JSON with money amounts in cents
 * and read back into the same record shape.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PersonalRechnung.Core.Models;

public sealed record SteuerAnteil(decimal SteuersatzProzent, Money BasisNetto, Money Steuerbetrag);

public static class Steueraufschluesselung
{
    /// <summary>
    /// Berechnet die Steuer-Aufschlüsselung: je Steuersatz die enthaltene
    /// Nettosumme und der enthaltene Steueranteil.
    /// </summary>
    public static IReadOnlyList<SteuerAnteil> Berechne(Rechnung rechnung)
    {
        // Keyed by rounded percentage, so positions with the same rate share one entry.
        var pro = new Dictionary<decimal, SteuerAnteil>();

        foreach (var (position, net) in rechnung.GetNettoNachGesamtRabattProPosition())
        {
            // Positions without their own service date use the invoice date to look up the rate
            // valid then.
            var leistungsdatum = position.Leistungsdatum ?? rechnung.Datum;
            decimal faktor = position.Steuersatz.GetFaktor(leistungsdatum);
            // Rounding to two places keeps the key stable, e.g. faktor 0.19 gives key 19.00.
            var prozent = decimal.Round(faktor * 100m, 2, MidpointRounding.AwayFromZero);
            var steuer = net * faktor;

            if (pro.TryGetValue(prozent, out var bestehend))
            {
                pro[prozent] = bestehend with
                {
                    BasisNetto = bestehend.BasisNetto + net,
                    Steuerbetrag = bestehend.Steuerbetrag + steuer
                };
            }
            else
            {
                pro[prozent] = new SteuerAnteil(prozent, net, steuer);
            }
        }

        // Sorted ascending by rate, e.g. 0, 7, then 19 percent.
        return pro.Values.OrderBy(a => a.SteuersatzProzent).ToList();
    }

    /// <summary>Serialisiert eine Aufschlüsselung in ein JSON-Text-Format zur Ablage.</summary>
    public static string Serialisiere(IReadOnlyList<SteuerAnteil> anteile) =>
        JsonSerializer.Serialize(anteile.Select(a => new SteuerAnteilJson(
            a.SteuersatzProzent, a.BasisNetto.Cents, a.Steuerbetrag.Cents)));

    /// <summary>Liest eine abgelegte Aufschlüsselung aus JSON.</summary>
    public static IReadOnlyList<SteuerAnteil> Deserialisiere(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        // A JSON literal null also ends up as an empty list.
        var eintraege = JsonSerializer.Deserialize<List<SteuerAnteilJson>>(json) ?? [];
        return [.. eintraege.Select(a => new SteuerAnteil(
            a.Prozent, new Money(a.BasisNettoCents), new Money(a.SteuerCents)))];
    }
}

public sealed record SteuerAnteilJson(decimal Prozent, long BasisNettoCents, long SteuerCents);
