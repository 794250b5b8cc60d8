/*
 * Maps an invoice line's tax category and rate to a tax category code from the ZUGFeRD library;
 * small-business invoices override the category entirely.
 */
using PersonalRechnung.Core.Models;
using s2industries.ZUGFeRD;

namespace PersonalRechnung.Services.EInvoice;

public readonly record struct En16931SteuerZuordnung(
    TaxCategoryCodes Code,
    decimal Prozent,
    bool KleinunternehmerBefreiung);

public static class En16931SteuerRegeln
{
    public static bool IstKleinunternehmer(Rechnung rechnung)
        => rechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer;

    public static En16931SteuerZuordnung Ermittle(SteuerKategorie kategorie, decimal prozentsatz, bool istKleinunternehmer)
    {
        // The small-business case applies before any category: code E, rate forced to 0, exemption
        // flag set.
        if (istKleinunternehmer)
            return new En16931SteuerZuordnung(TaxCategoryCodes.E, 0m, true);

        // Standard and reduced map to S, tax-free to E, anything else to O, each keeping the given
        // rate unchanged.
        return kategorie switch
        {
            SteuerKategorie.Standard or SteuerKategorie.Ermaessigt => new En16931SteuerZuordnung(TaxCategoryCodes.S, prozentsatz, false),
            SteuerKategorie.Steuerfrei => new En16931SteuerZuordnung(TaxCategoryCodes.E, prozentsatz, false),
            _ => new En16931SteuerZuordnung(TaxCategoryCodes.O, prozentsatz, false)
        };
    }
}
