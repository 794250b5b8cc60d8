/*
 * Wraps one Kontakt as a list row whose commands only raise events carrying that Kontakt, leaving
 * the owning view model to edit it, remove it or make it the main contact.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels;

public sealed class KontaktZeileViewModel : ObservableObject
{
    public Kontakt Kontakt { get; }

    /// <summary>
    /// Trim drops the gap when one part is empty, so Vorname "" and Nachname "Meier" gives "Meier".
    /// </summary>
    public string Vollname => $"{Kontakt.Vorname} {Kontakt.Nachname}".Trim();
    public string Anzeigename => Kontakt.Anzeigename;

    public IRelayCommand AlsAnsprechpartnerCommand { get; }
    public IRelayCommand BearbeitenCommand { get; }
    public IRelayCommand EntfernenCommand { get; }

    public event Action<Kontakt>? BearbeitenAngefordert;
    public event Action<Kontakt>? EntfernenAngefordert;

    private bool istAnsprechpartner;

    public bool IstAnsprechpartner
    {
        get => istAnsprechpartner;
        set
        {
            // Fires only on a real change, then refreshes KannFestlegen and notifies the owner;
            // the constructor sets the field directly, so building a row raises nothing.
            if (SetProperty(ref istAnsprechpartner, value))
            {
                OnPropertyChanged(nameof(KannFestlegen));
                AnsprechpartnerGeaendert?.Invoke(Kontakt, value);
            }
        }
    }

    public event Action<Kontakt, bool>? AnsprechpartnerGeaendert;

    /// <summary>Als Ansprechpartner festlegen ist bei bereits ausgewähltem Kontakt nicht nötig.</summary>
    public bool KannFestlegen => !IstAnsprechpartner;

    public KontaktZeileViewModel(Kontakt kontakt, bool istAnsprechpartner)
    {
        Kontakt = kontakt;
        this.istAnsprechpartner = istAnsprechpartner;
        // Requests main-contact status without changing this row's own flag; the owner decides and
        // sets IstAnsprechpartner.
        AlsAnsprechpartnerCommand = new RelayCommand(() => AnsprechpartnerGeaendert?.Invoke(Kontakt, true));
        BearbeitenCommand = new RelayCommand(() => BearbeitenAngefordert?.Invoke(Kontakt));
        EntfernenCommand = new RelayCommand(() => EntfernenAngefordert?.Invoke(Kontakt));
    }
}
