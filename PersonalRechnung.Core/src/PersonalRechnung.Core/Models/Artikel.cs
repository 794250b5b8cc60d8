/*
 * Holds one article's master data as observable properties so bound views see each edit; two extra
 * members are excluded from database mapping, one of them deriving a shortened description.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

/// <summary>Artikel/Stammdaten (ROADMAP 0.9.3).</summary>
public sealed partial class Artikel : ObservableObject
{
    /// <summary>
    /// Each new instance starts with its own version 7 GUID.
    /// </summary>
    [ObservableProperty]
    private Guid id = Guid.CreateVersion7();

    [ObservableProperty]
    private string nummer = string.Empty;

    [ObservableProperty]
    private string bezeichnung = string.Empty;

    [ObservableProperty]
    private string beschreibung = string.Empty;

    [ObservableProperty]
    private string einheit = string.Empty;

    [ObservableProperty]
    private Money standardpreis;

    [ObservableProperty]
    private SteuerKategorie kategorie;

    [ObservableProperty]
    private bool istAuslaufartikel;

    [ObservableProperty]
    private bool istNichtLieferbar;

    /// <summary>
    /// New articles start as listed.
    /// </summary>
    [ObservableProperty]
    private bool istGelistet = true;

    [NotMapped]
    public int SteuersatzWert { get; set; }

    /// <summary>Beschreibung, auf 300 Zeichen gekürzt (mit »...«).</summary>
    [NotMapped]
    public string BeschreibungKurz
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Beschreibung)) return string.Empty;
            // A 301-character text becomes its first 300 characters plus "...", 303 in total;
            // exactly 300 is returned unchanged.
            if (Beschreibung.Length > 300) return Beschreibung[..300] + "...";
            return Beschreibung;
        }
    }

    /// <summary>
    /// BeschreibungKurz is only computed, so this notification keeps bindings to it in step with
    /// Beschreibung.
    /// </summary>
    partial void OnBeschreibungChanged(string value) => OnPropertyChanged(nameof(BeschreibungKurz));
}
