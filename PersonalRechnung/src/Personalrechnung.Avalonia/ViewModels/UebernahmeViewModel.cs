using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel einer Kunden-Übernahmeliste: eine Zeile (ein Namensvorschlag) je unbekanntem Kunden.
/// </summary>
public sealed partial class KundenUebernahmeZeileViewModel : ObservableObject {
    private readonly KundenUebernahmeVorschlag _vorschlag;

    /// <summary>Alle wählbaren Ziele jeder Zeile.</summary>
    public ObservableCollection<KundenZuordnungsZiel> Ziele { get; } = [];

    /// <param name="vorschlag">Der zugehörige Übernahme-Namensvorschlag.</param>
    public KundenUebernahmeZeileViewModel(KundenUebernahmeVorschlag vorschlag) {
        _vorschlag = vorschlag;
        Name = vorschlag.Name;
        Ort = vorschlag.Ort;
        QuellenText = AppText.Format("Uebernahme_Zeile_Quellen_Kunden", vorschlag.Quellen.Count);
        // Variant spellings are listed only when there is more than one; a single name already
        // appears as Name.
        VorkommenText = vorschlag.Namen.Count > 1
            ? AppText.Format("Uebernahme_Zeile_Namen", string.Join(", ", vorschlag.Namen))
            : string.Empty;
    }

    /// <summary>Vorgeschlagener Kundenname.</summary>
    public string Name { get; }
    /// <summary>Vorgeschlagener Kundenort.</summary>
    public string Ort { get; }
    /// <summary>Anzeige der Quellen-Anzahl.</summary>
    public string QuellenText { get; }
    /// <summary>Anzeige der abweichenden Namensschreibweisen.</summary>
    public string VorkommenText { get; }

    /// <summary>Warnabzeichen „Dublettenverdacht".</summary>
    public bool ZeigtDublette => _vorschlag.IstDublette;
    /// <summary>Anzeigetext „Dubletten-Verdacht".</summary>
    public string DubletteText => AppText.Get("Uebernahme_Zeile_Dublette");

    /// <summary>Quell-Rechnungen des Vorschlags.</summary>
    public IReadOnlyList<Core.Models.Rechnung> Quellen => _vorschlag.Quellen;

    /// <summary>Nur anzeigen, wenn eine echte Auswahl vorhandener Kunden besteht.</summary>
    public bool ZeigtZuordnung => Ziele.Count > 1;

    /// <summary>Vorhandene lokale Treffer als Ziele nachladen (in der übergebenen Reihenfolge).</summary>
    public void SetzeVorhandeneTreffer(IEnumerable<KundenAbgleichsTreffer> treffer) {
        Ziele.Clear();
        // The "create new" target is always first with a null KundeId, so Ziele.Count > 1 in
        // ZeigtZuordnung means at least one existing match.
        Ziele.Add(new KundenZuordnungsZiel(AppText.Get("Uebernahme_Zeile_NeuAnlegen"), true, null));
        foreach (KundenAbgleichsTreffer kandidat in treffer) {
            Ziele.Add(new KundenZuordnungsZiel(
                    AppText.Format("Uebernahme_Zeile_Zuordnen", kandidat.Name, kandidat.Ort ?? string.Empty),
                    false,
                    kandidat.KundeId));
        }

        // Selects the first entry, new creation, and replaces any selection that pointed into the
        // cleared list.
        GewaehltesZiel = Ziele.FirstOrDefault();
        // ZeigtZuordnung is computed from Ziele.Count and raises no change itself, so the view
        // must be notified after each refill.
        OnPropertyChanged(nameof(ZeigtZuordnung));
    }

    /// <summary>Zeile für Import ausgewählt?</summary>
    [ObservableProperty]
    private bool istGewaehlt = true;

    /// <summary>Ausgewähltes Ziel (Neuanlage oder vorhandener Kunde).</summary>
    [ObservableProperty]
    private KundenZuordnungsZiel? gewaehltesZiel;
}

/// <summary>
/// Namentliche Zielwahl einer Kunden-Zeile; <see cref="KundeId"/> leer bedeutet Neuanlage.
/// </summary>
/// <param name="Anzeige">Anzeigetext.</param>
/// <param name="IstNeuAnlage">True, wenn als neuer Kunde angelegt wird.</param>
/// <param name="KundeId">Zielkunde, bei Neuanlage ohne Belang.</param>
public sealed record KundenZuordnungsZiel(
        string Anzeige,
        bool IstNeuAnlage,
        Guid? KundeId);
