/*
 * Maps dunning levels to localized labels, and builds line-item labels for interest or fee charges
 * by inserting the level label into a format string.
 */
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Localization;

public static class MahnstufenNamen
{
    public static string Label(Mahnstufe stufe)
    {
        return stufe switch
        {
            Mahnstufe.Erinnerung => AppText.Get("Ui_Mahnstufe_Reminder"),
            Mahnstufe.Mahnung1 => AppText.Get("Ui_Mahnstufe_1"),
            Mahnstufe.Mahnung2 => AppText.Get("Ui_Mahnstufe_2"),
            Mahnstufe.Mahnung3 => AppText.Get("Ui_Mahnstufe_3"),
            _ => stufe.ToString()
        };
    }

    public static string PostenLabel(MahnNebenforderungArt art, Mahnstufe stufe)
    {
        // Only Verzugszinsen gets the interest text; every other kind gets the fee text.
        return art == MahnNebenforderungArt.Verzugszinsen
            ? AppText.Format("Ui_Posten_Verzugszinsen", Label(stufe))
            : AppText.Format("Ui_Posten_Mahngebuehr", Label(stufe));
    }
}
