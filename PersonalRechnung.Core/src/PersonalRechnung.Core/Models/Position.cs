/*
 * Models one invoice line item and computes its money amounts (net, discounted net, discount, tax,
 * gross) from quantity, unit net price, discount percentage and tax category each time they are
 * read. The change attributes on the input fields also raise change notifications for the computed
 * properties that depend on them, so bound views refresh. SteuersatzWert lets the tax category be
 * read and set as a whole-number percentage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace PersonalRechnung.Core.Models;
public sealed partial class Position : ObservableObject
{
    [ObservableProperty] private Guid id = Guid.CreateVersion7();
    [ObservableProperty] private string bezeichnung = string.Empty;
    [ObservableProperty] private DateOnly? leistungsdatum;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Netto))]
    [NotifyPropertyChangedFor(nameof(NettoRabattiert))]
    [NotifyPropertyChangedFor(nameof(Summe))]
    [NotifyPropertyChangedFor(nameof(Rabatt))]
    [NotifyPropertyChangedFor(nameof(Steuerbetrag))]
    [NotifyPropertyChangedFor(nameof(Brutto))]
    private int menge;

    [ObservableProperty] private string einheit = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Netto))]
    [NotifyPropertyChangedFor(nameof(NettoRabattiert))]
    [NotifyPropertyChangedFor(nameof(Summe))]
    [NotifyPropertyChangedFor(nameof(Rabatt))]
    [NotifyPropertyChangedFor(nameof(Steuerbetrag))]
    [NotifyPropertyChangedFor(nameof(Brutto))]
    private Money einzelNetto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SteuersatzProzent))]
    [NotifyPropertyChangedFor(nameof(SteuersatzWert))]
    [NotifyPropertyChangedFor(nameof(NettoRabattiert))]
    [NotifyPropertyChangedFor(nameof(Summe))]
    [NotifyPropertyChangedFor(nameof(Rabatt))]
    [NotifyPropertyChangedFor(nameof(Steuerbetrag))]
    [NotifyPropertyChangedFor(nameof(Brutto))]
    private SteuerKategorie steuersatz;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NettoRabattiert))]
    [NotifyPropertyChangedFor(nameof(Summe))]
    [NotifyPropertyChangedFor(nameof(Rabatt))]
    [NotifyPropertyChangedFor(nameof(Steuerbetrag))]
    [NotifyPropertyChangedFor(nameof(Brutto))]
    private decimal rabattProzent;

    public decimal SteuersatzProzent
    {
        get => Steuersatz.GetProzentsatz();
    }

    [NotMapped]
    public int SteuersatzWert
    {
        // The percentage is rounded half away from zero, so 2.5 becomes 3.
        get => (int)Math.Round(SteuersatzProzent, MidpointRounding.AwayFromZero);
        set => Steuersatz = KategorieFuer(value);
    }

    /// <summary>
    /// Returns the first category whose rounded percentage equals the value. If no category
    /// matches, 0 maps to Null and any other value maps to Normal.
    /// </summary>
    private static SteuerKategorie KategorieFuer(int wert)
    {
        foreach (var kategorie in Enum.GetValues<SteuerKategorie>())
            if ((int)Math.Round(kategorie.GetProzentsatz(), MidpointRounding.AwayFromZero) == wert) return kategorie;
        return (wert == 0) ? SteuerKategorie.Null : SteuerKategorie.Normal;
    }

    [NotMapped]
    public int[] MoeglicheSteuersaetze { get => [0, 7, 19]; }
    public Guid? ArtikelId { get; set; } // Id des Artikels (optional)
    public Artikel? Artikel { get; set; } // Navigation
    public Guid RechnungId { get; set; } // Id der Rechnung
    public Rechnung Rechnung { get; set; } // Navigation

    // Hilfsproperties
    [NotMapped] public Money Netto => Menge * EinzelNetto;
    /// <summary>
    /// Example: Menge 2, EinzelNetto 10 and RabattProzent 15 give 2 × 10 × 0.85 = 17. Rabatt is
    /// then 20 − 17 = 3.
    /// </summary>
    [NotMapped] public Money NettoRabattiert => Menge * EinzelNetto * (1 - RabattProzent / 100);
    [NotMapped] public Money Summe => NettoRabattiert;
    [NotMapped] public Money Rabatt => Netto - NettoRabattiert;

    /// <summary>
    /// The tax factor depends on the service date. Without a Leistungsdatum, today's date is used,
    /// so the result can change depending on the day it is read.
    /// </summary>
    [NotMapped]
    public Money Steuerbetrag => NettoRabattiert * Steuersatz.GetFaktor(Leistungsdatum ?? DateOnly.FromDateTime(DateTime.Today));
    [NotMapped] public Money Brutto => NettoRabattiert + Steuerbetrag;
}
