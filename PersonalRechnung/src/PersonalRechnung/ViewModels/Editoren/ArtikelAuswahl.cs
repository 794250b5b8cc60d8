using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;

namespace PersonalRechnung.ViewModels.Editoren;

/// <summary>
/// Regeln für die Artikelauswahl im Rechnungseditor: Auslaufartikel und nicht gelistete
/// Artikel werden nicht angeboten, nicht lieferbare erhalten einen Hinweis.
/// </summary>
public static class ArtikelAuswahl
{
    /// <summary>
    /// Both conditions must hold: a listed discontinued article is hidden as well.
    /// </summary>
    public static bool IstWaehlbar(Artikel artikel) => artikel.IstGelistet && !artikel.IstAuslaufartikel;

    /// <summary>
    /// Non-deliverable articles stay selectable and only get a hint; null gives none.
    /// </summary>
    public static string? Hinweis(Artikel? artikel)
        => artikel is { IstNichtLieferbar: true } ? AppText.Get("Artikel_Hinweis_NichtLieferbar") : null;
}
