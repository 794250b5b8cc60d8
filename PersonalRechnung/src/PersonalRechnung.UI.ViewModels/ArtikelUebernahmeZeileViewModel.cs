/*
 * Shows one article-template proposal from the takeover preview as a bindable row. The display
 * texts are built once in the constructor from the proposal, while the duplicate flag and the
 * source positions are read straight through from it. The selection flag starts set, so every row
 * is included until the user clears it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>Eine Artikelvorlage in der Übernahme-Vorschau.</summary>
public sealed partial class ArtikelUebernahmeZeileViewModel : ObservableObject
{
    private readonly ArtikelUebernahmeVorschlag _vorschlag;

    public ArtikelUebernahmeZeileViewModel(ArtikelUebernahmeVorschlag vorschlag)
    {
        _vorschlag = vorschlag;
        Bezeichnung = vorschlag.Bezeichnung;
        Einheit = vorschlag.Einheit;
        QuellenText = AppText.Format("Uebernahme_Zeile_Quellen_Artikel", vorschlag.Quellen.Count);
        // The differing names are listed only when the proposal combines more than one name; with
        // a single name the text stays empty.
        VorkommenText = vorschlag.Bezeichnungen.Count > 1
            ? AppText.Format("Uebernahme_Zeile_Namen", string.Join(", ", vorschlag.Bezeichnungen))
            : string.Empty;
    }

    public string Bezeichnung { get; }

    public string Einheit { get; }

    public string QuellenText { get; }

    public string VorkommenText { get; }

    public bool ZeigtDublette => _vorschlag.IstDublette;

    public string DubletteText => AppText.Get("Uebernahme_Zeile_Dublette");

    public IReadOnlyList<Position> Quellen => _vorschlag.Quellen;

    [ObservableProperty]
    private bool istGewaehlt = true;
}
