/*
 * Static helpers that map each Mahnstufe value to its escalation rank and to the label shown for
 * it; neither helper keeps state.
 */
namespace PersonalRechnung.Core.Models;

public static class Mahnstufen
{
    /// <summary>
    /// Ganzzahliger Ordinal entlang der Eskalationsreihenfolge:
    /// 0 = Zahlungserinnerung, 1 = Mahnung 1, 2 = Mahnung 2, 3 = Mahnung 3
    /// </summary>
    public static int Ordinal(Mahnstufe stufe) => stufe switch
    {
        Mahnstufe.Zahlungserinnerung => 0,
        Mahnstufe.Mahnung1 => 1,
        Mahnstufe.Mahnung2 => 2,
        Mahnstufe.Mahnung3 => 3,
        _ => 0,
    };

    /// <summary>
    /// Unknown enum values fall back to their ToString name here, whereas Ordinal ranks them 0, the
    /// same as Zahlungserinnerung.
    /// </summary>
    public static string Bezeichnung(Mahnstufe stufe) => stufe switch
    {
        Mahnstufe.Zahlungserinnerung => "Zahlungserinnerung",
        Mahnstufe.Mahnung1 => "Mahnung 1",
        Mahnstufe.Mahnung2 => "Mahnung 2",
        Mahnstufe.Mahnung3 => "Mahnung 3",
        _ => stufe.ToString(),
    };
}
