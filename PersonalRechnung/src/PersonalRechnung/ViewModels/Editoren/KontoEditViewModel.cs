/*
 * Edits an account together with its embedded bank connection and its set of allowed payment
 * types, working on a copy of any account passed in so the passed instance's fields are not edited
 * directly. The constructor builds that copy or a new default account, then attaches change
 * handlers; from then on any property change on the account or its bank connection marks the
 * editor dirty and re-evaluates SaveCommand. Four boolean properties map checkboxes onto the
 * payment-type set. Save and delete call the account service and report through the optional close
 * callback, which the dirty-guard members reuse.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels.Editoren;

/// <summary>
/// Editor-ViewModel für die Anlage und Bearbeitung eines <see cref="Konto"/>
/// inklusive seiner eingebetteten <see cref="Bankverbindung"/> und der erlaubten Zahlungsarten.
/// </summary>
public partial class KontoEditViewModel : ViewModelBase, IEditorMitDirtyGuard
{
    private readonly IKontoService _kontoService;
    /// <summary>
    /// Called with true and the saved account after a successful save, true and null after a
    /// delete, and false and null on cancel.
    /// </summary>
    private readonly Action<bool, Konto?>? _closeAction;

    public bool IsNew { get; }

    public string EditorTitle =>
        IsNew
            ? AppText.Get("Editor_Title_KontoAdd")
            : AppText.Get("Editor_Title_KontoEdit");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isDirty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrors))]
    private string? errorMessage;

    public bool HasErrors => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>Liste der wählbaren Kontoarten (für das Auswahlfeld im View).</summary>
    public IReadOnlyList<KontoTyp> KontoTypen { get; } = Enum.GetValues<KontoTyp>();

    /// <summary>Liste der wählbaren Zahlungsarten für die Mehrfachauswahl im Editor.</summary>
    public IReadOnlyList<Zahlungsart> Zahlungsarten { get; } = Enum.GetValues<Zahlungsart>();

    [ObservableProperty]
    private Konto konto = new();

    /// <summary>Öffnet ein vorhandenes Konto oder legt ein neues an.</summary>
    public KontoEditViewModel(
        IKontoService kontoService,
        Konto? konto = null,
        Action<bool, Konto?>? closeAction = null)
    {
        _kontoService = kontoService;
        _closeAction = closeAction;

        if (konto is not null)
        {
            // Each field is copied, the payment-type collection is spread into a new one, and the
            // bank connection is rebuilt field by field, so edits stay on this copy. A missing
            // payment-type collection falls back to the defaults for the account's type.
            Konto = new Konto
            {
                Id = konto.Id,
                Bezeichnung = konto.Bezeichnung,
                KontoTyp = konto.KontoTyp,
                IstAktiv = konto.IstAktiv,
                IstStandardFuerEingang = konto.IstStandardFuerEingang,
                ErlaubteZahlungsarten = konto.ErlaubteZahlungsarten is null
                    ? Konto.GetDefaultZahlungsarten(konto.KontoTyp)
                    : [.. konto.ErlaubteZahlungsarten],
                Bankverbindung = konto.Bankverbindung is null ? null : new Bankverbindung
                {
                    Bank = konto.Bankverbindung.Bank,
                    Kontoinhaber = konto.Bankverbindung.Kontoinhaber,
                    Iban = konto.Bankverbindung.Iban,
                    Bic = konto.Bankverbindung.Bic,
                }
            };
            IsNew = false;
        }
        else
        {
            Konto = new Konto
            {
                Bankverbindung = new Bankverbindung(),
                IstAktiv = true,
                ErlaubteZahlungsarten = Konto.GetDefaultZahlungsarten(KontoTyp.AktivesBankkonto)
            };
            IsNew = true;
        }
        // Guarantees a bank connection, even when the source had none, so the view always has
        // fields to bind and the subscription below has an instance.
        Konto.Bankverbindung ??= new Bankverbindung();
        Konto.EnsureErlaubteZahlungsarten();

        // Handlers are attached only after the copy is complete, so filling the fields does not
        // count as a user change.
        Konto.PropertyChanged += Konto_PropertyChanged;
        if (Konto.Bankverbindung is Bankverbindung bankverbindung)
            bankverbindung.PropertyChanged += Unterobjekt_PropertyChanged;

        IsDirty = false;
        OnPropertyChanged(nameof(EditorTitle));
    }

    /// <summary>
    /// Runs whenever the Konto property is replaced, including the assignments in the constructor.
    /// The four checkbox properties derive from its payment-type collection and must be re-read.
    /// </summary>
    partial void OnKontoChanged(Konto value)
    {
        value.EnsureErlaubteZahlungsarten();
        OnPropertyChanged(nameof(IstUeberweisungErlaubt));
        OnPropertyChanged(nameof(IstBarErlaubt));
        OnPropertyChanged(nameof(IstPayPalErlaubt));
        OnPropertyChanged(nameof(IstKreditkarteErlaubt));
    }

    private void Konto_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A replaced bank connection gets its own subscription, so edits to the new instance also
        // mark the editor dirty.
        if (e.PropertyName == nameof(Konto.Bankverbindung) && Konto.Bankverbindung is Bankverbindung neueBv)
        {
            // Beim Wechsel ein eigene Subscription auf neue Instanz
            neueBv.PropertyChanged += Unterobjekt_PropertyChanged;
        }
        MarkDirty();
    }

    private void Unterobjekt_PropertyChanged(object? sender, PropertyChangedEventArgs e) => MarkDirty();

    private void MarkDirty()
    {
        // Only raises the IsDirty notification on the first change. SaveCommand is re-evaluated on
        // every change because CanSave depends on Bezeichnung.
        if (!IsDirty)
            IsDirty = true;
        SaveCommand.NotifyCanExecuteChanged();
    }

    public bool IstUeberweisungErlaubt
    {
        get => Konto.ErlaubteZahlungsarten.Contains(Zahlungsart.Ueberweisung);
        set => SetZahlungsartAllowed(Zahlungsart.Ueberweisung, value);
    }

    public bool IstBarErlaubt
    {
        get => Konto.ErlaubteZahlungsarten.Contains(Zahlungsart.BarIn);
        set => SetZahlungsartAllowed(Zahlungsart.BarIn, value);
    }

    public bool IstPayPalErlaubt
    {
        get => Konto.ErlaubteZahlungsarten.Contains(Zahlungsart.PayPal);
        set => SetZahlungsartAllowed(Zahlungsart.PayPal, value);
    }

    public bool IstKreditkarteErlaubt
    {
        get => Konto.ErlaubteZahlungsarten.Contains(Zahlungsart.Kreditkarte);
        set => SetZahlungsartAllowed(Zahlungsart.Kreditkarte, value);
    }

    /// <summary>
    /// Example: if only BarIn is allowed and its checkbox is cleared, the removal leaves zero
    /// entries, BarIn is added back, and the notifications below make the checkbox show as checked
    /// again.
    /// </summary>
    private void SetZahlungsartAllowed(Zahlungsart art, bool allowed)
    {
        Konto.EnsureErlaubteZahlungsarten();
        if (allowed)
        {
            Konto.ErlaubteZahlungsarten.Add(art);
        }
        else
        {
            Konto.ErlaubteZahlungsarten.Remove(art);
        }

        // Mindestens eine Zahlungsart muss gewählt sein.
        if (Konto.ErlaubteZahlungsarten.Count == 0)
        {
            Konto.ErlaubteZahlungsarten.Add(art);
        }

        MarkDirty();
        OnPropertyChanged(nameof(IstUeberweisungErlaubt));
        OnPropertyChanged(nameof(IstBarErlaubt));
        OnPropertyChanged(nameof(IstPayPalErlaubt));
        OnPropertyChanged(nameof(IstKreditkarteErlaubt));
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken ct = default)
    {
        // Clears any earlier error before the service call. On an exception the message is shown,
        // IsDirty stays true and the editor stays open.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (IsNew)
                await _kontoService.CreateAsync(Konto, ct);
            else
                await _kontoService.UpdateAsync(Konto, ct);
            // Cleared before the close callback runs, so anything reading IsDirty during or after
            // closing sees the saved state.
            IsDirty = false;
            _closeAction?.Invoke(true, Konto);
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
    /// A save needs a non-blank Bezeichnung and no operation in progress.
    /// </summary>
    private bool CanSave() => !IsBusy && !string.IsNullOrWhiteSpace(Konto.Bezeichnung);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync(CancellationToken ct = default)
    {
        // A new account has no stored record to delete.
        if (IsNew) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _kontoService.DeleteAsync(Konto.Id, ct);
            // Null as the second argument tells the caller the account no longer exists.
            _closeAction?.Invoke(true, null);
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

    private bool CanDelete() => !IsBusy && !IsNew;

    [RelayCommand]
    private void Cancel() => _closeAction?.Invoke(false, null);

    #region IEditorMitDirtyGuard

    /// <summary>
    /// Title used by the dirty guard: the account name if one is entered, otherwise the add or edit
    /// title.
    /// </summary>
    public string DirtyEditorTitel =>
        string.IsNullOrWhiteSpace(Konto?.Bezeichnung) ? EditorTitle : Konto.Bezeichnung;

    /// <summary>
    /// Returns false without saving when CanSave fails. Otherwise success is read from IsDirty,
    /// because a failed save catches its exception and leaves the flag set.
    /// </summary>
    public async Task<bool> TrySpeichernAsync()
    {
        if (!CanSave()) return false;
        await SaveCommand.ExecuteAsync(null);
        return !IsDirty;
    }

    /// <summary>
    /// Only clears the flag, so the guard lets the editor close. The edited copy is left as it is.
    /// </summary>
    public void Verwerfen() => IsDirty = false;

    #endregion
}
