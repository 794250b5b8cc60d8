/*
 * Edits one customer for a dialog: an existing customer is copied so changes stay on the copy
 * until saved, while a missing customer yields a new, empty one. The constructor subscribes to
 * change events of the customer, its addresses, bank details and contact list, and every such
 * event goes through MarkDirty, which sets IsDirty unless a save is running. CanSave combines
 * IsDirty, the busy flag, a non-blank name and the result of the asynchronous customer-number
 * uniqueness check, which reruns on every number change. Contact rows are rebuilt from
 * Kunde.Kontakte, and their events lead to edit, remove or contact-person handlers that call the
 * service at once. The dialog is closed through the callback: true with the customer after saving,
 * false with null on cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel fuer die Kundenverwaltung.
/// </summary>
public partial class KundeEditViewModel : ViewModelBase, IEditorMitDirtyGuard
{
    private readonly IKundenService _kundenService;
    /// <summary>
    /// Called with true and the saved customer after a successful save, or with false and null on
    /// cancel; the null-conditional calls allow it to be absent.
    /// </summary>
    private readonly Action<bool, Kunde> _closeAction;

    [ObservableProperty]
    private Kunde kunde;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isDirty;

    /// <summary>
    /// While true, MarkDirty ignores all change notifications; it is set only for the duration of
    /// SaveAsync.
    /// </summary>
    private bool istAmSpeichern;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Result of the last uniqueness check of the customer number; while true, saving is blocked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool kundennummerDuplikat;

    /// <summary>
    /// True, wenn ein neu erstellter, noch nicht gespeicherter Kunde bearbeitet wird.
    /// </summary>
    public bool IsNew { get; }

    /// <summary>
    /// Titel des Editors; unterscheidet Neuerstellung anhand des Flags.
    /// </summary>
    public string EditorTitle => IsNew
        ? AppText.Get("Customer_Editor_Title_New")
        : AppText.Get("Customer_Editor_Title_Edit");

    #region Pflichtfeld-Markierung (feldweise)

    /// <summary>
    /// True, wenn das Pflichtfeld Name leer ist (roter Rand).
    /// </summary>
    public bool IsNameMissing => string.IsNullOrWhiteSpace(Kunde?.Name);

    /// <summary>
    /// True, wenn das Pflichtfeld Kundennummer leer ist (roter Rand).
    /// </summary>
    public bool IsKundennummerMissing => string.IsNullOrWhiteSpace(Kunde?.Kundennummer);

    /// <summary>
    /// True, wenn die Kundennummer bereits vergeben ist (rote Hervorhebung).
    /// </summary>
    public bool IsKundennummerInvalid => KundennummerDuplikat;

    #endregion

    #region Kontakte

    /// <summary>
    /// Die Kontaktkarte wird nur im Bearbeiten-Modus mit einem vorhandenen Kunden gezeigt.
    /// </summary>
    public bool ZeigeKontaktCard => !IsNew && Kunde != null;

    /// <summary>
    /// True, wenn mindestens ein Kontakt vorhanden ist.
    /// </summary>
    public bool HatKontakte => Kunde != null && Kunde.Kontakte.Count > 0;

    /// <summary>
    /// True, wenn die Kontaktkarte sichtbar ist, aber noch kein Kontakt vorhanden ist.
    /// </summary>
    public bool ZeigeKeineKontakte => ZeigeKontaktCard && !HatKontakte;

    /// <summary>
    /// Anzeige-Zeilen fuer die Kontaktkarte.
    /// </summary>
    public ObservableCollection<KontaktZeileViewModel> KontaktZeilen { get; } = new();

    /// <summary>
    /// Ids of contacts whose PropertyChanged is already subscribed, so repeated
    /// RefreshKontaktZeilen calls subscribe each Id once; a contact is recognized by Id, not by
    /// instance.
    /// </summary>
    private readonly HashSet<Guid> _beobachteteKontakte = new();

    #endregion

    public KundeEditViewModel(IKundenService kundenService, Kunde? kunde, Action<bool, Kunde>? closeAction = null)
    {
        _kundenService = kundenService;
        _closeAction = closeAction!;

        // Addresses and bank details are copied field by field, so edits to them do not reach the
        // passed customer; the other members are assigned directly, and Kontakte and Rechnungen
        // become new collections holding the same elements.
        if (kunde is not null)
        {
            // Kopie des bestehenden Kunden zum Bearbeiten.
            Kunde = new Kunde
            {
                Id = kunde.Id,
                Kundennummer = kunde.Kundennummer,
                Name = kunde.Name,
                Steuerangaben = kunde.Steuerangaben,
                Postadresse = KopiereAdresse(kunde.Postadresse),
                Lieferadresse = kunde.Lieferadresse is null ? null : KopiereAdresse(kunde.Lieferadresse),
                Bankverbindung = kunde.Bankverbindung is null ? null : new Bankverbindung
                {
                    Bank = kunde.Bankverbindung.Bank,
                    Kontoinhaber = kunde.Bankverbindung.Kontoinhaber,
                    Iban = kunde.Bankverbindung.Iban,
                    Bic = kunde.Bankverbindung.Bic,
                },
                AnsprechpartnerId = kunde.AnsprechpartnerId,
                Ansprechpartner = kunde.Ansprechpartner,
                Kontaktangaben = kunde.Kontaktangaben,
                Kontakte = new ObservableCollection<Kontakt>(kunde.Kontakte),
                Rechnungen = new ObservableCollection<Rechnung>(kunde.Rechnungen)
            };
            // Builds the rows and subscribes the existing contacts; a new customer has no rows and
            // no contact card.
            RefreshKontaktZeilen();
            IsNew = false;
        }
        else
        {
            Kunde = new Kunde();
            IsNew = true;
        }

        // Leere Bankverbindung zum Bearbeiten bereitstellen.
        Kunde.Bankverbindung ??= new Bankverbindung();

        // Dirty-Tracking aktivieren.
        IsDirty = false;
        if (Kunde != null)
        {
            Kunde.PropertyChanged += Kunde_PropertyChanged;
            // Postadresse is used without a null check, so the edited customer must have one at
            // this point; Lieferadresse is optional and Bankverbindung was filled in just above.
            Kunde.Postadresse.PropertyChanged += Unterobjekt_PropertyChanged;
            Kunde.Lieferadresse?.PropertyChanged += Unterobjekt_PropertyChanged;
            Kunde.Bankverbindung.PropertyChanged += Unterobjekt_PropertyChanged;
            Kunde.Kontakte.CollectionChanged += Kontakte_CollectionChanged;
        }

        // Raises the derived flags once so bindings and the Save button reflect the initial state;
        // IsDirty starts false, so Save is disabled.
        OnPropertyChanged(nameof(IsNameMissing));
        OnPropertyChanged(nameof(IsKundennummerMissing));
        OnPropertyChanged(nameof(IsKundennummerInvalid));
        OnPropertyChanged(nameof(EditorTitle));
        SaveCommand.NotifyCanExecuteChanged();

        // Neuen Kunden mit naechster Kundennummer vorbelegen.
        if (IsNew)
        {
            // Not awaited, because a constructor cannot await; failures are swallowed inside. Once
            // the number is filled in, the Kundennummer change marks the new customer dirty and
            // starts a uniqueness check.
            _ = AutoFuelleKundennummerAsync();
        }
    }

    /// <summary>
    /// Copies the five address fields into a new instance.
    /// </summary>
    private static Adresse KopiereAdresse(Adresse quelle) => new()
    {
        Strasse = quelle.Strasse,
        Hausnummer = quelle.Hausnummer,
        Plz = quelle.Plz,
        Ort = quelle.Ort,
        Land = quelle.Land,
    };

    /// <summary>
    /// Runs whenever Kunde is assigned, including the assignment in the constructor, and refreshes
    /// the flags that depend on the customer.
    /// </summary>
    partial void OnKundeChanged(Kunde value)
    {
        if (value != null)
        {
            value.PropertyChanged += Kunde_PropertyChanged;
        }

        OnPropertyChanged(nameof(IsNameMissing));
        OnPropertyChanged(nameof(IsKundennummerMissing));
        OnPropertyChanged(nameof(IsKundennummerInvalid));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the duplicate highlight and the Save button in step with the check result.
    /// </summary>
    partial void OnKundennummerDuplikatChanged(bool value)
    {
        OnPropertyChanged(nameof(IsKundennummerInvalid));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every customer property change marks the editor dirty; if an address or the bank details
    /// object is replaced, the new instance is subscribed so its edits count as well.
    /// </summary>
    private void Kunde_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Bei Bereichswechsel die Unter-Beobachtung rebinden.
        if (e.PropertyName == nameof(Kunde.Postadresse) && Kunde?.Postadresse is { } pa)
        {
            pa.PropertyChanged += Unterobjekt_PropertyChanged;
        }
        else if (e.PropertyName == nameof(Kunde.Lieferadresse) && Kunde?.Lieferadresse is { } la)
        {
            la.PropertyChanged += Unterobjekt_PropertyChanged;
        }
        else if (e.PropertyName == nameof(Kunde.Bankverbindung) && Kunde?.Bankverbindung is { } ba)
        {
            ba.PropertyChanged += Unterobjekt_PropertyChanged;
        }

        MarkDirty();

        if (e.PropertyName == nameof(Kunde.Name))
        {
            OnPropertyChanged(nameof(IsNameMissing));
            SaveCommand.NotifyCanExecuteChanged();
        }
        else if (e.PropertyName == nameof(Kunde.Kundennummer))
        {
            // The duplicate flag is cleared first and set again only when PruefeKundennummerAsync
            // finishes for the new value.
            KundennummerDuplikat = false;
            OnPropertyChanged(nameof(IsKundennummerMissing));
            OnPropertyChanged(nameof(IsKundennummerInvalid));
            SaveCommand.NotifyCanExecuteChanged();
            _ = PruefeKundennummerAsync();
        }
    }

    private void Unterobjekt_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkDirty();
    }

    private void Kontakte_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        MarkDirty();
    }

    /// <summary>
    /// Central entry for all change notifications; setting IsDirty also refreshes SaveCommand
    /// through its attribute.
    /// </summary>
    private void MarkDirty()
    {
        if (istAmSpeichern)
        {
            return;
        }

        if (!IsDirty)
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Runs only when CanSave allows it. On success IsDirty is cleared before the close callback
    /// runs; on failure the message goes to ErrorMessage and IsDirty stays true, which
    /// TrySpeichernAsync uses to detect the failure.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (Kunde is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        istAmSpeichern = true;

        try
        {
            await _kundenService.SaveCustomerAsync(Kunde);
            IsDirty = false;
            _closeAction?.Invoke(true, Kunde);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            istAmSpeichern = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Example: not busy, dirty, name "Meier", no duplicate gives true; a blank name or a pending
    /// save gives false. A blank customer number alone does not block saving.
    /// </summary>
    private bool CanSave()
    {
        return !IsBusy && IsDirty && !string.IsNullOrWhiteSpace(Kunde?.Name) && !KundennummerDuplikat;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cleared before closing, then the callback gets false and null instead of a customer.
        IsDirty = false;
        _closeAction?.Invoke(false, null!);
    }

    #region IEditorMitDirtyGuard

    /// <summary>
    /// Anzeigename fuer Bestaetigungs-Dialoge; der Kundenname, solange vorhanden.
    /// </summary>
    public string DirtyEditorTitel
        => string.IsNullOrWhiteSpace(Kunde?.Name) ? EditorTitle : Kunde!.Name;

    /// <summary>
    /// Validiert und speichert den Kunden vom Cancel-Guard aus.
    /// </summary>
    public async Task<bool> TrySpeichernAsync()
    {
        // When saving is not allowed, the message tells a running save apart from incomplete data,
        // and false is returned without saving.
        if (!CanSave())
        {
            await MeldungDialog.ZeigeAsync(
                AppText.Get("Kunde_Speichern_Titel"),
                IsBusy ? AppText.Get("Kunde_Speichern_Laeuft") : AppText.Get("Kunde_Speichern_Unvollstaendig"));
            return false;
        }

        // After the save, a still set IsDirty means SaveAsync failed or did nothing; the stored
        // error message is shown, or the incomplete-data text if there is none.
        await SaveCommand.ExecuteAsync(null);
        if (IsDirty)
        {
            // Speichern ist fehlgeschlagen; die Ursache anzeigen.
            var meldung = string.IsNullOrWhiteSpace(ErrorMessage) ? AppText.Get("Kunde_Speichern_Unvollstaendig") : ErrorMessage;
            Absturzbericht.Melden(
                AppText.Get("Kunde_Speichern_Titel"),
                AppText.Format("Kunde_Speichern_Fehler", meldung));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Verwirft alle Aenderungen ohne Rueckfrage.
    /// </summary>
    public void Verwerfen()
    {
        // Only clears the flag; the edited copy keeps its changes and the passed customer was
        // never changed.
        IsDirty = false;
    }

    #endregion

    /// <summary>
    /// Only available when editing an existing customer; a null dialog result leaves the rows as
    /// they are.
    /// </summary>
    [RelayCommand]
    private async Task OpenKontakteAsync()
    {
        if (!ZeigeKontaktCard || Kunde is null)
        {
            return;
        }

        var result = await KontaktManagerDialog.ShowAsync(_kundenService, Kunde, false);
        if (result is null)
        {
            return;
        }

        RefreshKontaktZeilen();
    }

    /// <summary>
    /// Discards and rebuilds all rows; a row is marked as contact person when its Id equals
    /// AnsprechpartnerId. HatKontakte and ZeigeKeineKontakte are raised here because they depend on
    /// Kontakte.Count.
    /// </summary>
    private void RefreshKontaktZeilen()
    {
        KontaktZeilen.Clear();

        if (Kunde is not null)
        {
            var ansprechpartnerId = Kunde.AnsprechpartnerId;
            foreach (var kontakt in Kunde.Kontakte)
            {
                var zeile = new KontaktZeileViewModel(kontakt, ansprechpartnerId == kontakt.Id);
                zeile.AnsprechpartnerGeaendert += AnsprechpartnerGeaendert;
                zeile.BearbeitenAngefordert += KontaktBearbeitenAngefordert;
                zeile.EntfernenAngefordert += KontaktEntfernenAngefordert;
                KontaktZeilen.Add(zeile);
            }

            BeobachteKontaktfelder();
        }

        OnPropertyChanged(nameof(HatKontakte));
        OnPropertyChanged(nameof(ZeigeKeineKontakte));
    }

    private void BeobachteKontaktfelder()
    {
        if (Kunde is null)
        {
            return;
        }

        foreach (var kontakt in Kunde.Kontakte)
        {
            // HashSet.Add returns false for an Id already present, so that contact is not
            // subscribed again.
            if (_beobachteteKontakte.Add(kontakt.Id))
            {
                kontakt.PropertyChanged += Unterobjekt_PropertyChanged;
            }
        }
    }

    private void KontaktBearbeitenAngefordert(Kontakt kontakt)
    {
        // The row event is synchronous, so the dialog task is started and handed to FireAndForget
        // with a label instead of being awaited.
        KontaktBearbeitenAsync(kontakt).FireAndForget("KontaktBearbeitenAngefordert");
    }

    private async Task KontaktBearbeitenAsync(Kontakt kontakt)
    {
        if (Kunde is null)
        {
            return;
        }

        // False means the dialog was closed without changes; otherwise the rows are rebuilt and
        // the editor marked dirty.
        var result = await KontaktManagerDialog.ShowBearbeitenAsync(_kundenService, Kunde, kontakt);
        if (!result)
        {
            return;
        }

        RefreshKontaktZeilen();
        MarkDirty();
    }

    private void KontaktEntfernenAngefordert(Kontakt kontakt)
    {
        KontaktEntfernenAsync(kontakt).FireAndForget("KontaktEntfernenAngefordert");
    }

    private async Task KontaktEntfernenAsync(Kontakt kontakt)
    {
        if (Kunde is null)
        {
            return;
        }

        // The name shown falls back to the email when the display name is blank.
        var anzeige = string.IsNullOrWhiteSpace(kontakt.Anzeigename) ? kontakt.Email : kontakt.Anzeigename;
        var bestaetigt = await MeldungDialog.BestaetigenAsync(
            AppText.Get("Kontakt_Entfernen_Titel"),
            AppText.Format("Kontakt_Entfernen_Frage", anzeige));
        if (!bestaetigt)
        {
            return;
        }

        try
        {
            // The contact is removed through the service right away, not on save; the local list
            // is then searched by Id, since the passed instance may not be the one in the list.
            await _kundenService.RemoveKontaktAsync(Kunde.Id, kontakt.Id);
            var entfernt = Kunde.Kontakte.FirstOrDefault(k => k.Id == kontakt.Id);
            if (entfernt is not null)
            {
                Kunde.Kontakte.Remove(entfernt);
            }

            // Removing the current contact person also clears both its Id and its object
            // reference.
            if (Kunde.AnsprechpartnerId == kontakt.Id)
            {
                Kunde.AnsprechpartnerId = null;
                Kunde.Ansprechpartner = null;
            }

            RefreshKontaktZeilen();
            MarkDirty();
            await MeldungDialog.ZeigeAsync(
                AppText.Get("Kontakt_Entfernen_Titel"),
                AppText.Format("Kontakt_Entfernen_Erfolg", anzeige));
        }
        catch (Exception ex)
        {
            // Any failure of the removal or the local update is reported together with the
            // exception.
            Absturzbericht.Melden(
                ex,
                AppText.Get("Kontakt_Entfernen_Titel"),
                AppText.Format("Kontakt_Entfernen_Fehler", ex.Message));
        }
    }

    /// <summary>
    /// Setzt den Ansprechpartner des Kunden und speichert die Zuordnung.
    /// </summary>
    private void AnsprechpartnerGeaendert(Kontakt kontakt, bool gesetzt)
    {
        if (Kunde is null)
        {
            return;
        }

        // Unsetting only rebuilds the rows, which reads AnsprechpartnerId again, so the row
        // returns to its previous state.
        if (!gesetzt)
        {
            RefreshKontaktZeilen();
            return;
        }

        if (Kunde.AnsprechpartnerId == kontakt.Id)
        {
            return;
        }

        // Sets Id and object, rebuilds the rows so only this contact is marked, and stores the
        // assignment through the service without awaiting the call.
        Kunde.AnsprechpartnerId = kontakt.Id;
        Kunde.Ansprechpartner = kontakt;
        RefreshKontaktZeilen();

        _ = _kundenService.SetAnsprechpartnerAsync(Kunde.Id, kontakt.Id);
    }

    /// <summary>
    /// Vorbelegung der Kundennummer bei neuem Kunden ohne Eingabe.
    /// </summary>
    private async Task AutoFuelleKundennummerAsync()
    {
        // Only a new customer without a number is prefilled.
        if (!IsNew || Kunde is null || !string.IsNullOrWhiteSpace(Kunde.Kundennummer))
        {
            return;
        }

        try
        {
            var naechste = await _kundenService.GetNextKundennummerAsync();
            // Checked again after the await so a number typed in the meantime is not overwritten.
            if (Kunde is not null && string.IsNullOrWhiteSpace(Kunde.Kundennummer))
            {
                Kunde.Kundennummer = naechste;
            }
        }
        catch
        {
            // Vorbelegung ist optional; Fehler werden stillschweigend verworfen.
        }
    }

    /// <summary>
    /// Prueft die Kundennummer auf Eindeutigkeit.
    /// </summary>
    private async Task PruefeKundennummerAsync()
    {
        if (Kunde is null)
        {
            return;
        }

        // Trimmed before the check; a blank number is never a duplicate.
        var nummer = Kunde.Kundennummer?.Trim();
        if (string.IsNullOrWhiteSpace(nummer))
        {
            KundennummerDuplikat = false;
            return;
        }

        try
        {
            // Passes the customer's own Id along with the number to the service.
            var vorhanden = await _kundenService.KundennummerExistsAsync(nummer, Kunde.Id);
            KundennummerDuplikat = vorhanden;
        }
        catch
        {
            // A failed check counts as no duplicate, so it does not block saving.
            KundennummerDuplikat = false;
        }
    }
}
