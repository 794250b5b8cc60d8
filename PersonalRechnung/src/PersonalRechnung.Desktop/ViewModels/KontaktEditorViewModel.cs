/*
 * Drives a form that either creates a new contact for a given customer or edits a copy of an
 * existing one, saves it through IKundenService and mirrors the result into the in-memory Kunde.
 * The Save command is enabled only while not busy and a first or last name is present, and
 * property-change hooks on the bound Kontakt keep that state current as the user types. Creating
 * keeps the editor open and resets it for the next entry, while editing closes it through the
 * callback supplied by the owner.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>Anlegen und Bearbeiten eines Ansprechpartners (<see cref="Kontakt"/>).</summary>
public partial class KontaktEditorViewModel : ViewModelBase
{
    private readonly IKundenService _kundenService;
    private readonly Kunde _kunde;
    private readonly Action _closeToCustomers;
    private readonly Action _newKundeRequested;
    /// <summary>
    /// The original contact being edited; null means a new one is created, which selects the save
    /// path and sets IsEdit.
    /// </summary>
    private readonly Kontakt? _vorhanden;

    [ObservableProperty]
    public partial Kontakt Kontakt { get; set; } = new();

    [ObservableProperty]
    public partial bool IstAnsprechpartner { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    [ObservableProperty]
    public partial bool ZeigeNeuerKunde { get; set; } = true;

    public string Title => IsEdit
        ? AppText.Format("KontaktEditor_Title_Edit", _kunde.Name)
        : AppText.Format("KontaktEditor_Title", _kunde.Name);

    /// <summary>True, wenn ein bestehender Kontakt bearbeitet wird.</summary>
    public bool IsEdit => _vorhanden != null;

    /// <summary>True, wenn der zuletzt bearbeitete Kontakt gespeichert wurde.</summary>
    public bool Gespeichert { get; private set; }

    public KontaktEditorViewModel(
        IKundenService kundenService,
        Kunde kunde,
        Action closeToCustomers,
        Action newKundeRequested,
        Kontakt? zuBearbeiten = null)
    {
        _kundenService = kundenService;
        _kunde = kunde;
        _closeToCustomers = closeToCustomers;
        _newKundeRequested = newKundeRequested;
        _vorhanden = zuBearbeiten;

        if (zuBearbeiten != null)
        {
            // Editing works on a copy, so the customer's own instance changes only after a
            // successful save, through Uebernehme.
            Kontakt = zuBearbeiten.Kopie();
            IstAnsprechpartner = _kunde.AnsprechpartnerId == zuBearbeiten.Id;
            ZeigeNeuerKunde = false;
        }
        else
        {
            // A new contact is marked as the main contact by default only when the customer has
            // none yet.
            IstAnsprechpartner = _kunde.AnsprechpartnerId == null;
            Kontakt.KundeId = _kunde.Id;
        }

        // Re-evaluates CanSave on every change to the form's fields, so typing a first name
        // enables Save.
        Kontakt.PropertyChanged += Kontakt_PropertyChanged;
    }

    partial void OnKontaktChanged(Kontakt value)
    {
        if (value != null)
        {
            // Each replacement Kontakt, such as the fresh one after a save, needs the same hook so
            // the Save button keeps tracking input.
            value.PropertyChanged += Kontakt_PropertyChanged;
        }

        SaveCommand.NotifyCanExecuteChanged();
    }

    private void Kontakt_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => SaveCommand.NotifyCanExecuteChanged();

    #region Befehle
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            if (!TryValidate(out var fehler))
            {
                ErrorMessage = fehler;
                return;
            }

            if (_vorhanden != null)
            {
                await SpeichereAenderungAsync();
                return;
            }

            // The service result is stored and linked rather than the form object, because its Id
            // is the one that gets linked.
            var gespeichert = await _kundenService.AddKontaktAsync(_kunde.Id, Kontakt);
            if (IstAnsprechpartner)
            {
                await _kundenService.SetAnsprechpartnerAsync(_kunde.Id, gespeichert.Id);
                _kunde.AnsprechpartnerId = gespeichert.Id;
            }

            _kunde.Kontakte.Add(gespeichert);

            var name = gespeichert.Anzeigename;
            StatusMessage = AppText.Format("KontaktEditor_Status_Saved", name);
            Gespeichert = true;

            // Replacing the object clears the form for the next contact while the editor stays
            // open, and the main-contact box is unticked.
            Kontakt = new Kontakt { KundeId = _kunde.Id };
            IstAnsprechpartner = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Either name is enough: Vorname "  " with Nachname "Meier" enables Save, and both blank
    /// disables it.
    /// </summary>
    private bool CanSave()
        => !IsBusy && (!string.IsNullOrWhiteSpace(Kontakt.Vorname) || !string.IsNullOrWhiteSpace(Kontakt.Nachname));

    /// <summary>Änderungen an einem bestehenden Kontakt speichern und den Editor schließen.</summary>
    private async Task SpeichereAenderungAsync()
    {
        var gespeichert = await _kundenService.UpdateKontaktAsync(_kunde.Id, Kontakt);
        // Copies the saved values into the matching instance in the customer's list so views bound
        // to it update; if nothing matches, the list is left unchanged.
        var imKunden = _kunde.Kontakte.FirstOrDefault(k => k.Id == gespeichert.Id);
        imKunden?.Uebernehme(gespeichert);

        // Only ticking the box is written through, and nothing is sent if the contact is already
        // the main one.
        if (IstAnsprechpartner && _kunde.AnsprechpartnerId != gespeichert.Id)
        {
            await _kundenService.SetAnsprechpartnerAsync(_kunde.Id, gespeichert.Id);
            _kunde.AnsprechpartnerId = gespeichert.Id;
            // Prefers the list instance so that Ansprechpartner and Kontakte point to the same
            // object.
            _kunde.Ansprechpartner = imKunden ?? gespeichert;
        }

        StatusMessage = AppText.Format("KontaktEditor_Status_Updated", gespeichert.Anzeigename);
        Gespeichert = true;
        _closeToCustomers();
    }

    private bool TryValidate(out string? fehler)
    {
        fehler = null;
        if (string.IsNullOrWhiteSpace(Kontakt.Vorname) && string.IsNullOrWhiteSpace(Kontakt.Nachname))
        {
            fehler = AppText.Get("KontaktEditor_Error_Name");
            return false;
        }

        // Email is optional and is checked with the DataAnnotations EmailAddressAttribute only
        // when it is not blank; the first failing rule is reported.
        if (!string.IsNullOrWhiteSpace(Kontakt.Email))
        {
            var validator = new EmailAddressAttribute();
            if (!validator.IsValid(Kontakt.Email))
            {
                fehler = AppText.Get("KontaktEditor_Error_Email");
                return false;
            }
        }

        return true;
    }

    [RelayCommand]
    private void Finish() => _closeToCustomers();

    [RelayCommand]
    private void NewKunde() => _newKundeRequested();
    #endregion
}
