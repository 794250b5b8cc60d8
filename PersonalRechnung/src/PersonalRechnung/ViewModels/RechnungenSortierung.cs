/*
 * Maps a column name to a comparison over Rechnung and sorts invoice lists by it. VergleichFuer is
 * the single table of sortable columns, keyed by property names via nameof, and both IstSortierbar
 * and Sortiere consult it, so a column added there becomes sortable in both. Text compares strings
 * ignoring case under the current culture.
 */
using PersonalRechnung.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Sortierlogik für die Rechnungslisten.
/// </summary>
public static class RechnungenSortierung
{
    /// <summary>
    /// Prüft, ob eine Spalte sortierbar ist.
    /// </summary>
    public static bool IstSortierbar(string spalte) => VergleichFuer(spalte) is not null;

    /// <summary>
    /// Liefert den Vergleichsdelegaten für eine sortierbare Spalte.
    /// </summary>
    public static System.Comparison<Rechnung>? VergleichFuer(string spalte) => spalte switch
    {
        nameof(Rechnung.Rechnungsnummer) => (a, b) => Text(a.Rechnungsnummer, b.Rechnungsnummer),
        nameof(Rechnung.Datum) => (a, b) => a.Datum.CompareTo(b.Datum),
        nameof(Rechnung.EffektivesFaelligkeitsdatum) => (a, b) => a.EffektivesFaelligkeitsdatum.CompareTo(b.EffektivesFaelligkeitsdatum),
        nameof(Rechnung.TageUeberfaellig) => (a, b) => a.TageUeberfaellig.CompareTo(b.TageUeberfaellig),
        nameof(Rechnung.Kundenname) => (a, b) => Text(a.Kundenname, b.Kundenname),
        nameof(Rechnung.Netto) => (a, b) => a.Netto.CompareTo(b.Netto),
        nameof(Rechnung.Steuer) => (a, b) => a.Steuer.CompareTo(b.Steuer),
        nameof(Rechnung.Brutto) => (a, b) => a.Brutto.CompareTo(b.Brutto),
        nameof(Rechnung.OffenerBetrag) => (a, b) => a.OffenerBetrag.CompareTo(b.OffenerBetrag),
        nameof(Rechnung.Status) => (a, b) => a.Status.CompareTo(b.Status),
        _ => null
    };

    /// <summary>
    /// Always returns a new list; for a null or unknown column it keeps the source order.
    /// </summary>
    public static List<Rechnung> Sortiere(IEnumerable<Rechnung> quelle, string? spalte, bool absteigend)
    {
        var liste = quelle.ToList();
        if (spalte is null || VergleichFuer(spalte) is not { } vergleich) return liste;
        // List.Sort is not stable, so rows with equal keys may change their relative order.
        liste.Sort(vergleich);
        // Descending order comes from reversing the ascending result, e.g. Netto 10, 30, 20 sorts
        // to 10, 20, 30 and then becomes 30, 20, 10; ties are reversed as well.
        if (absteigend) liste.Reverse();
        return liste;
    }

    /// <summary>
    /// Null counts as an empty string, so invoices without a number or customer name come first in
    /// ascending order.
    /// </summary>
    private static int Text(string? links, string? rechts) =>
        string.Compare(links ?? string.Empty, rechts ?? string.Empty, System.StringComparison.CurrentCultureIgnoreCase);
}
