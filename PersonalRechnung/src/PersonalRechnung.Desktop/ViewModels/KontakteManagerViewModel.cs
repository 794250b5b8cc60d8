using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>Ergebnis des Ansprechpartner-Editor-Popups.</summary>
public enum KontaktManagerErgebnis
{
    /// <summary>Editor schließen, zurück zu Kunden bearbeiten.</summary>
    Fertig,

    /// <summary>Einen neuen Kunden anlegen.</summary>
    NeuerKunde,
}

/// <summary>
/// Formular zum Anlegen/Bearbeiten eines Ansprechpartners als Popup.
/// <para>
/// Kontakt und Kunde sind voneinander getrennt: Kontakte werden sofort in der Datenbank angelegt
/// und der Kunde hält nur noch eine Referenz (<c>AnsprechpartnerId</c>).
/// </para>
/// </summary>
public partial class KontakteManagerViewModel : ViewModelBase
{
    public Kunde Kunde { get; }

    /// <summary>Formularzustand für „Neuer Ansprechpartner“ bzw. zum Bearbeiten.</summary>
    public KontaktEditorViewModel KontaktForm { get; }

    /// <summary>Ergebnis, nach dem der Dialog geschlossen wird.</summary>
    [ObservableProperty]
    public partial KontaktManagerErgebnis? Ergebnis { get; set; }

    /// <summary>Vom View abonniert, um den Dialog zu schließen.</summary>
    public event Action? CloseRequested;

    public KontakteManagerViewModel(
        IKundenService kundenService,
        Kunde kunde,
        bool neuerKundeKontext)
    {
        Kunde = kunde;
        // Always opens the editor in create mode; its close and new-customer callbacks turn into a
        // dialog result here.
        KontaktForm = new KontaktEditorViewModel(
            kundenService,
            kunde,
            closeToCustomers: Finish,
            newKundeRequested: NewKunde);
        // Overrides the editor's default of true, so the new-customer action appears only when the
        // caller asks for it.
        KontaktForm.ZeigeNeuerKunde = neuerKundeKontext;
    }

    private void Finish()
    {
        // Ergebnis is set before CloseRequested so the closing handler can already read it.
        Ergebnis = KontaktManagerErgebnis.Fertig;
        CloseRequested?.Invoke();
    }

    private void NewKunde()
    {
        Ergebnis = KontaktManagerErgebnis.NeuerKunde;
        CloseRequested?.Invoke();
    }
}
