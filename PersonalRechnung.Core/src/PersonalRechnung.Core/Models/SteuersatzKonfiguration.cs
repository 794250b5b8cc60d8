/*
 * Keeps a process-wide, lock-guarded list of configured tax rates with validity periods and
 * resolves a tax category to a percentage or factor for a given day. Entries are copied in and
 * out, so callers never share instances with the stored list. When no configured entry matches,
 * fixed defaults per category apply.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public partial class SteuersatzEintrag : ObservableObject
{
    [ObservableProperty]
    private SteuerKategorie kategorie;

    [ObservableProperty]
    private decimal prozentsatz;

    [ObservableProperty]
    private DateOnly gueltigAb;

    [ObservableProperty]
    private DateOnly? gueltigBis;
}

public static class SteuerKategorieExtensions
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Replaced as a whole on each set; starts empty, so only the defaults apply until configured.
    /// </summary>
    private static IReadOnlyList<SteuersatzEintrag> _konfigurierteEintraege = [];

    public static void SetSteuersatzEintraege(IEnumerable<SteuersatzEintrag>? eintraege)
    {
        lock (SyncRoot)
        {
            // A null argument clears the configuration.
            _konfigurierteEintraege =
            [
                .. eintraege?.Select(x => new SteuersatzEintrag
                {
                    Kategorie = x.Kategorie,
                    Prozentsatz = x.Prozentsatz,
                    GueltigAb = x.GueltigAb,
                    GueltigBis = x.GueltigBis
                }) ?? []
            ];
        }
    }

    public static IReadOnlyList<SteuersatzEintrag> GetSteuersatzEintraege()
    {
        lock (SyncRoot)
        {
            return
            [
                .. _konfigurierteEintraege.Select(x => new SteuersatzEintrag
                {
                    Kategorie = x.Kategorie,
                    Prozentsatz = x.Prozentsatz,
                    GueltigAb = x.GueltigAb,
                    GueltigBis = x.GueltigBis
                })
            ];
        }
    }

    public static decimal GetProzentsatz(this SteuerKategorie kategorie, DateOnly? stichtag = null)
    {
        // Without a date the rate valid today is used.
        var tag = stichtag ?? DateOnly.FromDateTime(DateTime.Today);

        lock (SyncRoot)
        {
            // Both bounds are inclusive; when periods overlap, the entry starting latest wins.
            var eintrag = _konfigurierteEintraege
                .Where(x => x.Kategorie == kategorie
                            && x.GueltigAb <= tag
                            && (x.GueltigBis is null || x.GueltigBis >= tag))
                .OrderByDescending(x => x.GueltigAb)
                .FirstOrDefault();

            if (eintrag is not null)
            {
                return eintrag.Prozentsatz;
            }
        }

        // Reached when nothing is configured for the category on that day.
        return kategorie switch
        {
            SteuerKategorie.Normal => 19.0m,
            SteuerKategorie.Ermaessigt => 7.0m,
            SteuerKategorie.Null => 0.0m,
            _ => 0.0m,
        };
    }

    /// <summary>
    /// Turns the percentage into a multiplier, e.g. 19 becomes 0.19.
    /// </summary>
    public static decimal GetFaktor(this SteuerKategorie kategorie, DateOnly? stichtag = null)
        => kategorie.GetProzentsatz(stichtag) / 100m;
}
