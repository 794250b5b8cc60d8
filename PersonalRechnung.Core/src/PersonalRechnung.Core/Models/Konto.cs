/*
 * Describes an account of a given KontoTyp with a name, optional bank details, flags, the payment
 * methods it accepts and its payments. GetDefaultZahlungsarten maps each type to a default set,
 * and EnsureErlaubteZahlungsarten restores that set when the current one is null or empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class Konto : ObservableObject
{
    [ObservableProperty]
    private Guid id = Guid.CreateVersion7();

    [ObservableProperty]
    private string bezeichnung = string.Empty;

    [ObservableProperty]
    private KontoTyp kontoTyp;

    [ObservableProperty]
    private Bankverbindung? bankverbindung;

    [ObservableProperty]
    private bool istAktiv = true;

    [ObservableProperty]
    private bool istStandardFuerEingang;

    /// <summary>
    /// Starts with the Bank defaults; setting KontoTyp later does not change this set.
    /// </summary>
    [ObservableProperty]
    private HashSet<Zahlungsart> erlaubteZahlungsarten = GetDefaultZahlungsarten(KontoTyp.Bank);

    public static HashSet<Zahlungsart> GetDefaultZahlungsarten(KontoTyp kontoTyp)
    {
        // Every type other than Kreditkarte and Bar, Bank included, gets all four methods; each
        // call returns a new set.
        return kontoTyp switch
        {
            KontoTyp.Kreditkarte => new HashSet<Zahlungsart> { Zahlungsart.Ueberweisung, Zahlungsart.Kreditkarte },
            KontoTyp.Bar => new HashSet<Zahlungsart> { Zahlungsart.Bar },
            _ => new HashSet<Zahlungsart> { Zahlungsart.Ueberweisung, Zahlungsart.Bar, Zahlungsart.PayPal, Zahlungsart.Kreditkarte }
        };
    }

    public void EnsureErlaubteZahlungsarten()
    {
        // Writes the backing field directly, so no PropertyChanged is raised for
        // ErlaubteZahlungsarten.
        if (erlaubteZahlungsarten == null)
        {
            erlaubteZahlungsarten = new HashSet<Zahlungsart>();
        }

        if (erlaubteZahlungsarten.Count == 0)
        {
            // E.g. an empty set on a Bar account becomes { Bar }.
            erlaubteZahlungsarten = GetDefaultZahlungsarten(KontoTyp);
        }
    }

    public List<Zahlung> Zahlungen { get; set; } = new();
}
