using System.Globalization;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Printing.DocumentFields;

/// <summary>
/// Mahnungs-Dokumentvariablen — reine Funktionen.
/// <para>
/// <see cref="FlattenStufe0"/>: die textorientierte Stufe-0-Mahnung — Felder der
/// Rechnung plus <c>Text</c>, <c>Datum</c> (= Mahndatum) und die Original-Rechnung.
/// Keine Positionstabelle, keine Geldzahlen.
/// </para>
/// <para>
/// <see cref="FlattenMahnung"/>: Stufe 1/2/3 — die Rechnungsfelder plus Mahndatum,
/// offener Betrag, bisherige und diese Gebühr, Verzugszins (Satz + Betrag), Frist
/// und die Gesamtsumme.
/// </para>
/// </summary>
public static class MahnungFieldFlattener
{
    /// <summary>
    /// A fixed de-DE culture keeps dates as dd.MM.yyyy and amounts with a decimal comma, whatever
    /// the machine culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Eingabewerte einer Mahnung der Stufen 1/2/3.
    /// </summary>
    public sealed record MahnungDocInput(
        DateOnly Mahndatum,
        string Text,
        Money Offen,
        Money BisherigeGebuehren,
        Money Gebuehr,
        Money VerzugszinsBetrag,
        decimal VerzugszinsProzent,
        DateOnly Frist);

    /// <summary>Stufe 0: der textorientierte Druck.</summary>
    public static FlatDocumentData FlattenStufe0(
        Rechnung rechnung,
        EigeneDaten absender,
        string text,
        DateOnly mahnungsdatum)
    {
        ArgumentNullException.ThrowIfNull(rechnung);
        var basis = RechnungFieldFlattener.Flatten(rechnung, absender);
        // The Rechnung fields are copied case-insensitively, and the initializer entries overwrite
        // them afterwards. "Datum" therefore shows the Mahndatum, and the invoice date moves to
        // OriginalRechnungsdatum. The copy throws if the base contains two keys that differ only
        // in case.
        var fields = new Dictionary<string, string>(
            basis.Fields, StringComparer.OrdinalIgnoreCase)
        {
            ["Datum"] = mahnungsdatum.ToString("dd.MM.yyyy", De),
            ["OriginalRechnungsnummer"] = rechnung.Rechnungsnummer,
            ["OriginalRechnungsdatum"] = rechnung.Datum.ToString("dd.MM.yyyy", De),
            ["Text"] = text,
        };

        // No position rows, so a Positionen table in the template stays empty.
        return new FlatDocumentData(fields, Array.Empty<FlatRow>());
    }

    /// <summary>Stufe 1/2/3: Gebühren + Zins.</summary>
    public static FlatDocumentData FlattenMahnung(
        Rechnung rechnung,
        EigeneDaten absender,
        MahnungDocInput input)
    {
        ArgumentNullException.ThrowIfNull(rechnung);
        var basis = RechnungFieldFlattener.Flatten(rechnung, absender);
        // Example: 100,00 open + 5,00 earlier fees + 10,00 this fee + 1,50 interest = 116,50. Each
        // part is also printed on its own, so the printed parts add up to the total.
        var summe = input.Offen + input.BisherigeGebuehren + input.Gebuehr
            + input.VerzugszinsBetrag;

        var fields = new Dictionary<string, string>(
            basis.Fields, StringComparer.OrdinalIgnoreCase)
        {
            ["Datum"] = input.Mahndatum.ToString("dd.MM.yyyy", De),
            ["OriginalRechnungsnummer"] = rechnung.Rechnungsnummer,
            ["OriginalRechnungsdatum"] = rechnung.Datum.ToString("dd.MM.yyyy", De),

            ["OffenerBetrag"] = input.Offen.ToDisplayString(De),
            ["BisherigeMahngebuehren"] = input.BisherigeGebuehren.ToDisplayString(De),
            ["Mahngebuehr"] = input.Gebuehr.ToDisplayString(De),
            ["VerzugszinsProzent"] = input.VerzugszinsProzent.ToString("0.00", De),
            ["VerzugszinsBetrag"] = input.VerzugszinsBetrag.ToDisplayString(De),
            ["Frist"] = input.Frist.ToString("dd.MM.yyyy", De),
            ["Gesamtbetrag"] = summe.ToDisplayString(De),
            ["Text"] = input.Text,
        };

        // Like stage 0, this has no position rows and only the fixed fields.
        return new FlatDocumentData(fields, Array.Empty<FlatRow>());
    }
}
