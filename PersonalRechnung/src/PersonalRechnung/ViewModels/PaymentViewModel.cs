/*
 * Drives a payment-assignment form: it pages locally through unassigned payments loaded from the
 * invoice service and shows each one in the form. It lists the invoices that match the shown
 * payment and splits the payment's amount across the invoices the user ticks. Any change to the
 * payment's amount, date, reference, invoice number or payment method cancels the pending invoice
 * search and starts a new one. The filter-rule summary is rebuilt on every such change. Three
 * semaphores make sure this view model runs only one service call at a time, one invoice search at
 * a time and one assignment at a time. The payment methods offered follow the selected account.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Localization;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.ViewModels;

public sealed partial class PaymentViewModel : ViewModelBase
{
    /// <summary>
    /// Both services may be null. Every loader then returns early, so the constructors without
    /// services give a form with no data loading.
    /// </summary>
    private readonly IRechnungService? _rechnungService;
    private readonly IKontoService? _kontoService;

    /// <summary>
    /// Lets only one matching-invoice search run at a time; a later search waits here until the
    /// earlier one ends or is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _matchingLoadGate = new(1, 1);
    /// <summary>
    /// Shared by every service call in this class, so loads, searches and assignments never reach
    /// the services at the same time.
    /// </summary>
    private readonly SemaphoreSlim _serviceCallGate = new(1, 1);
    /// <summary>
    /// Taken without waiting in ZuordnungAsync, so a second trigger while an assignment runs is
    /// ignored rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _assignGate       = new(1, 1);
    /// <summary>
    /// Belongs to the latest invoice search only; each new trigger cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _matchingLoadCts;
    /// <summary>
    /// Local snapshot used for paging; it is replaced only by LoadNichtZugeordneteAsync.
    /// </summary>
    private List<Zahlung> _nichtZugeordnete = [];
    /// <summary>
    /// Position in _nichtZugeordnete; -1 means no payment is selected, which is always the case
    /// when the list is empty.
    /// </summary>
    private int _currentIndex = -1;

    [ObservableProperty]
    private Zahlung zahlung = new() { Datum = DateOnly.FromDateTime(DateTime.Today), Zahlungsart = Zahlungsart.Ueberweisung };

    [ObservableProperty] private long gebuehrenCents;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? userMessage;
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private ObservableCollection<PassendeRechnungSelectionItem> passendeRechnungen = [];
    [ObservableProperty] private ObservableCollection<string> angewendeteFilterregeln = [];
    [ObservableProperty] private ObservableCollection<string> nichtAngewendeteFilterregeln = [];
    [ObservableProperty] private ObservableCollection<Konto> konten = [];
    [ObservableProperty] private Konto? selectedKonto;
    [ObservableProperty] private ObservableCollection<Zahlungsart> erlaubteZahlungsarten = [];
    public IReadOnlyList<Zahlungsart> Zahlungsarten { get; } = Enum.GetValues<Zahlungsart>();

    [ObservableProperty] private decimal summeOffenAlle;
    [ObservableProperty] private decimal summeOffenMarkiert;

    // -------------------------------------------------------
    // Navigation properties — delegate to internal state
    // -------------------------------------------------------

    public bool HasNichtZugeordneteZahlungen => _nichtZugeordnete.Count > 0;
    /// <summary>
    /// For example, with three payments and index 0, Previous is off and Next is on; at index 2
    /// only Previous is on.
    /// </summary>
    public bool CanPrevious => HasNichtZugeordneteZahlungen && _currentIndex > 0;
    public bool CanNext => HasNichtZugeordneteZahlungen && _currentIndex >= 0 && _currentIndex < _nichtZugeordnete.Count - 1;

    /// <summary>
    /// The three flags are computed properties with no backing field, so bindings and command
    /// states must be told by hand each time the list or the index changes.
    /// </summary>
    private void UpdateNavigationFlags()
    {
        OnPropertyChanged(nameof(HasNichtZugeordneteZahlungen));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
        PreviousZahlungCommand.NotifyCanExecuteChanged();
        NaechsteZahlungCommand.NotifyCanExecuteChanged();
    }

    // -------------------------------------------------------
    // CTORs
    // -------------------------------------------------------

    public PaymentViewModel(Zahlung zahlung)
    {
        // A null argument keeps the default new payment dated today.
        if (zahlung is not null)
            Zahlung = zahlung;
        AfterZahlungSet();
    }

    public PaymentViewModel()
    {
        AfterZahlungSet();
    }

    /// <summary>
    /// Both loads start without being awaited, so the constructor returns before any account or
    /// payment data has arrived.
    /// </summary>
    public PaymentViewModel(IRechnungService? rechnungService, IKontoService? kontoService)
    {
        _rechnungService = rechnungService;
        _kontoService    = kontoService;
        AfterZahlungSet();
        LoadKontenAsync().FireAndForget(".ctor");
        LoadNichtZugeordneteAsync().FireAndForget(".ctor");
    }

    // -------------------------------------------------------
    // Commands
    // -------------------------------------------------------
    /// <summary>
    /// Can execute condition for <see cref="PreviousZahlungCommand"/>.
    /// </summary>
    private bool CanPreviousZahlung()
        => CanPrevious;

    /// <summary>
    /// Zurück-Command: navigiert lokal zur vorherigen nicht zugeordneten Zahlung (kein DB-Zugriff).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreviousZahlung))]
    private void PreviousZahlung()
    {
        // Checked again because the method can be called directly, without going through
        // CanExecute.
        if (!CanPrevious) return;
        _currentIndex--;
        ApplyCurrentUnassigned();
    }

    /// <summary>
    /// Can execute condition for <see cref="NaechsteZahlungCommand"/>.
    /// </summary>
    private bool CanNaechsteZahlung()
        => CanNext;

    /// <summary>
    /// Weiter-Command: navigiert lokal zur nächsten nicht zugeordneten Zahlung (kein DB-Zugriff).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNaechsteZahlung))]
    private void NaechsteZahlung()
    {
        if (!CanNext) return;
        _currentIndex++;
        ApplyCurrentUnassigned();
    }

    /// <summary>
    /// Neu-Laden-Command: liest alle nicht zugeordneten Zahlungen frisch aus der DB.
    /// </summary>
    [RelayCommand]
    private async Task NichtZugeordneteNeuLadenAsync(CancellationToken ct = default)
    {
        // Invoked via the generated command, so IsBusy and any error are set the same way as for
        // the initial load.
        await LoadNichtZugeordneteAsync(ct);
    }

    /// <summary>
    /// Lädt alle nicht zugeordneten Zahlungen für das Zuordnungs-Paging.
    /// </summary>
    private async Task LoadNichtZugeordneteAsync(CancellationToken ct = default)
    {
        // Without a service the list stays empty; the flags are still raised so the buttons show
        // as disabled.
        if (_rechnungService is null)
        {
            UpdateNavigationFlags();
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            await _serviceCallGate.WaitAsync(ct);
            try
            {
                var items = await _rechnungService.GetNichtZugeordneteZahlungenAsync(ct);
                // Copied to a list so the paging index refers to a fixed snapshot.
                _nichtZugeordnete = items.ToList();
            }
            finally { _serviceCallGate.Release(); }

            // After every reload, paging restarts at the first payment.
            _currentIndex = _nichtZugeordnete.Count > 0 ? 0 : -1;
            ApplyCurrentUnassigned();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // Empties the list in place; this also covers a failure while waiting for the gate.
            _nichtZugeordnete.Clear();
            _currentIndex = -1;
            PassendeRechnungen.Clear();
            UpdateNavigationFlags();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Wendet die aktuelle Zahlung aus <see cref="_nichtZugeordnete"/> auf das Formular an.
    /// Lädt danach passende Rechnungen nach.
    /// </summary>
    private void ApplyCurrentUnassigned()
    {
        // An index outside the list resets the form to an empty payment dated today.
        if (_currentIndex < 0 || _currentIndex >= _nichtZugeordnete.Count)
        {
            PassendeRechnungen = new ObservableCollection<PassendeRechnungSelectionItem>();
            Zahlung = new Zahlung { Datum = DateOnly.FromDateTime(DateTime.Today), Zahlungsart = Zahlungsart.Ueberweisung };
            AfterZahlungSet();
            UpdateNavigationFlags();
            return;
        }

        // The form works on a copy, so edits do not change the entry in the list. KontoId is not
        // among the copied fields.
        var z = _nichtZugeordnete[_currentIndex];
        // Neue Instanz → Binding-Refresh in EditPaymentView triggern
        Zahlung = new Zahlung
        {
            Id          = z.Id,
            Betrag      = z.Betrag,
            Datum       = z.Datum,
            Zahlungsart = z.Zahlungsart,
            Absender    = z.Absender,
            Referenz    = z.Referenz,
            Rechnungsnummer       = z.Rechnungsnummer,
            Notiz       = z.Notiz
        };
        AfterZahlungSet();
        OnPropertyChanged(nameof(Zahlung)); // Binding explizit nachziehen
        UpdateNavigationFlags();
    }

    /// <summary>
    /// Removing the handler before adding it keeps one payment object from being subscribed twice
    /// when this runs again for the same instance.
    /// </summary>
    private void AfterZahlungSet()
    {
        if (Zahlung is null) return;
        Zahlung.PropertyChanged -= OnZahlungPropertyChanged;
        Zahlung.PropertyChanged += OnZahlungPropertyChanged;
        UpdateFilterRegelnOverview();
        TriggerPassendeRechnungenReload();
    }

    /// <summary>
    /// Other property changes are ignored, so editing, say, the note does not start a new invoice
    /// search.
    /// </summary>
    private void OnZahlungPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reagiert auf alle Zahlungsfelder, die beim manuellen Zuordnen aus dem Formular kommen
        if (e.PropertyName is nameof(Zahlung.Betrag)
            or nameof(Zahlung.Datum)
            or nameof(Zahlung.Referenz)
            or nameof(Zahlung.Rechnungsnummer)
            or nameof(Zahlung.Zahlungsart))
        {
            UpdateFilterRegelnOverview();
            TriggerPassendeRechnungenReload();
            ZuordnungCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Assignment needs a service, no running operation, a selected account that allows the
    /// payment's method, a positive amount and at least one ticked invoice.
    /// </summary>
    private bool CanZuordnung()
        => _rechnungService is not null
           && !IsBusy
           && SelectedKonto is not null
           && SelectedKonto.ErlaubteZahlungsarten.Contains(Zahlung.Zahlungsart)
           && Zahlung.Betrag.Cents > 0
           && PassendeRechnungen.Any(x => x.IsSelected);

    [RelayCommand(CanExecute = nameof(CanZuordnung))]
    private async Task ZuordnungAsync(CancellationToken ct = default)
    {
        if (_rechnungService is null) return;
        // A timeout of zero returns false at once if another assignment holds the gate.
        if (!await _assignGate.WaitAsync(0, ct)) return;

        // Order of the ticked list decides the split: earlier invoices are filled first.
        var ausgewaehlte = PassendeRechnungen.Where(x => x.IsSelected).Select(x => x.Rechnung).ToList();
        if (ausgewaehlte.Count == 0)
        {
            UserMessage = AppText.Get("Payment_Error_SelectInvoice");
            _assignGate.Release();
            return;
        }

        // Worked example: a payment of 15000 cents against ticked invoices with 10000 and 8000
        // open gives 10000 to the first and 5000 to the second; a third ticked invoice would be
        // skipped by the break.
        var rest = Zahlung.Betrag;
        var zuordnungen = new List<ZahlungsZuordnungsAnfrage>();
        foreach (var rechnung in ausgewaehlte)
        {
            if (rest.Cents <= 0) break;
            var zuBuchen = new Money(Math.Min(rest.Cents, rechnung.OffenerBetrag.Cents));
            // Invoices with nothing open are skipped without using up any of the remaining amount.
            if (zuBuchen.Cents <= 0) continue;

            zuordnungen.Add(new ZahlungsZuordnungsAnfrage
            {
                RechnungId = rechnung.Id,
                Betrag     = zuBuchen
            });
            rest -= zuBuchen;
        }

        // Reached when, for example, every ticked invoice has nothing left open.
        if (zuordnungen.Count == 0)
        {
            UserMessage = AppText.Get("Payment_Error_NoValidAssignments");
            _assignGate.Release();
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            UserMessage = null;
            await _serviceCallGate.WaitAsync(ct);
            try
            {
                // The request carries the full form values, not only the split, so edits made in
                // the form are sent along with it.
                await _rechnungService.AssignExistingPaymentAsync(new ZahlungVerteilenRequest
                {
                    ZahlungId = Zahlung.Id,
                    KontoId = SelectedKonto?.Id,
                    Betrag = Zahlung.Betrag,
                    Datum = Zahlung.Datum,
                    Zahlungsart = Zahlung.Zahlungsart,
                    Absender = Zahlung.Absender,
                    Referenz = Zahlung.Referenz,
                    Notiz = Zahlung.Notiz,
                    Zuordnungen = zuordnungen
                }, ct);
            }
            finally { _serviceCallGate.Release(); }

            // Nach erfolgreicher Zuordnung: Liste neu laden und im UI snappen
            await LoadNichtZugeordneteAsync(ct);
        }
        catch (Exception ex)
        {
            // The list is not reloaded after a failure, so the form keeps the payment and the
            // user's edits.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Released last on the path that got this far; the early returns above release the
            // gate themselves.
            _assignGate.Release();
        }
    }

    /// <summary>
    /// Builds the summary for display only. An invoice number takes precedence over a reference, so
    /// at most one of the two is shown as applied.
    /// </summary>
    private void UpdateFilterRegelnOverview()
    {
        var angewendet = new List<string> { AppText.Get("Payment_Filter_UnpaidOnly") };
        var nichtAngewendet = new List<string>();

        if (!string.IsNullOrWhiteSpace(Zahlung.Rechnungsnummer))
        {
            angewendet.Add(AppText.Get("Payment_Filter_InvoiceNumber"));
            nichtAngewendet.Add(AppText.Get("Payment_Filter_Reference"));
        }
        else if (!string.IsNullOrWhiteSpace(Zahlung.Referenz))
        {
            angewendet.Add(AppText.Get("Payment_Filter_Reference"));
            nichtAngewendet.Add(AppText.Get("Payment_Filter_InvoiceNumber"));
        }
        else
        {
            nichtAngewendet.Add(AppText.Get("Payment_Filter_InvoiceNumber"));
            nichtAngewendet.Add(AppText.Get("Payment_Filter_Reference"));
        }

        // The amount filter counts as applied only for a positive amount; the date filter is
        // always listed as not applied.
        if (Zahlung.Betrag.Cents > 0) angewendet.Add(AppText.Get("Payment_Filter_AmountCondition"));
        else nichtAngewendet.Add(AppText.Get("Payment_Filter_Amount"));

        nichtAngewendet.Add(AppText.Get("Payment_Filter_DateInactive"));

        AngewendeteFilterregeln = new ObservableCollection<string>(angewendet);
        NichtAngewendeteFilterregeln = new ObservableCollection<string>(nichtAngewendet);
    }

    /// <summary>
    /// Cancelling makes the previous search throw OperationCanceledException, either while waiting
    /// at a gate or inside the service call; LoadPassendeRechnungenAsync swallows that exception.
    /// </summary>
    private void TriggerPassendeRechnungenReload()
    {
        // Vorherige Anfrage abbrechen falls noch laufend
        _matchingLoadCts?.Cancel();
        _matchingLoadCts?.Dispose();
        _matchingLoadCts = new CancellationTokenSource();
        LoadPassendeRechnungenAsync(_matchingLoadCts.Token).FireAndForget(nameof(TriggerPassendeRechnungenReload));
    }

    /// <summary>
    /// Lädt alle aktiven Konten aus der Datenbank.
    /// </summary>
    private async Task LoadKontenAsync(CancellationToken ct = default)
    {
        // Without an account service, Konten stays empty and no account is selected.
        if (_kontoService is null) return;

        try
        {
            var items = await _kontoService.GetAllActiveAsync(ct);
            Konten = new ObservableCollection<Konto>(items);

            // Standard-Konto im UI auswählen, falls noch nichts gesetzt ist
            if (items.Count == 0)
            {
                SelectedKonto = null;
                return;
            }

            // An account id on the payment takes priority over the current selection. If no
            // account matches it, the default incoming account is used, then the first account.
            if (Zahlung.KontoId is Guid zahlungKontoId)
            {
                SelectedKonto = items.FirstOrDefault(k => k.Id == zahlungKontoId)
                                ?? items.FirstOrDefault(k => k.IstStandardFuerEingang)
                                ?? items[0];
            }
            else if (SelectedKonto is null)
            {
                // Used only when no account is selected yet, so a choice the user made is kept.
                var standardKonto = items.FirstOrDefault(k => k.IstStandardFuerEingang) ?? items[0];
                SelectedKonto = standardKonto;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
    /// <summary>
    /// Lädt Rechnungen, die auf die aktuelle Zahlung passen.
    /// </summary>
    private async Task LoadPassendeRechnungenAsync(CancellationToken ct = default)
    {
        // Clears the existing collection in place instead of replacing it.
        if (_rechnungService is null)
        {
            PassendeRechnungen.Clear();
            return;
        }
        try
        {
            // nur eine passende Rechnung-Suche zur Zeit, sonst cancel
            await _matchingLoadGate.WaitAsync(ct);
            try
            {
                await _serviceCallGate.WaitAsync(ct);
                IReadOnlyList<Rechnung> rows;
                try
                {
                    // Reads the payment's current fields at call time. Edits made while the search
                    // waits at the gates are therefore included, or they cancel this search.
                    rows = await _rechnungService.GetPassendeRechnungenAsync(
                        Zahlung.Betrag.ToDecimal(),
                        Zahlung.Datum,
                        Zahlung.Rechnungsnummer,
                        Zahlung.Referenz,
                        ct);
                }
                finally { _serviceCallGate.Release(); }

                PassendeRechnungen = new ObservableCollection<PassendeRechnungSelectionItem>(
                    rows.Select(r =>
                    {
                        // Each item receives this view model and is subscribed so that ticking it
                        // updates the sums and the assign command.
                        var item = new PassendeRechnungSelectionItem(r, this);
                        item.PropertyChanged += OnPassendeRechnungSelectionChanged;
                        return item;
                    })
                );
                ZuordnungCommand.NotifyCanExecuteChanged();
            }
            finally { _matchingLoadGate.Release(); }
        }
        catch (OperationCanceledException) { /* neue Anfrage hat vorherige abgebrochen – kein Handling nötig */ }
        catch
        {
            // Any error other than cancellation leaves an empty list, which also disables
            // assignment.
            PassendeRechnungen.Clear();
            ZuordnungCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Sums are recalculated on every item property change, but the command is refreshed only when
    /// the selection changes.
    /// </summary>
    private void OnPassendeRechnungSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PassendeRechnungSelectionItem.IsSelected))
            ZuordnungCommand.NotifyCanExecuteChanged();
        UpdateSummen();
    }

    private void UpdateSummen()
    {
        // The null checks make both sums 0 when no collection is present.
        SummeOffenAlle = PassendeRechnungen?.Sum(x => x.Rechnung.OffenerBetrag.ToDecimal()) ?? 0m;
        SummeOffenMarkiert = PassendeRechnungen?.Where(x => x.IsSelected).Sum(x => x.Rechnung.OffenerBetrag.ToDecimal()) ?? 0m;
    }

    partial void OnZahlungChanged(Zahlung value) => ZuordnungCommand.NotifyCanExecuteChanged();
    partial void OnIsBusyChanged(bool value)
    {
        ZuordnungCommand.NotifyCanExecuteChanged();
        PreviousZahlungCommand.NotifyCanExecuteChanged();
        NaechsteZahlungCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Replacing the collection resets both sums, because new items start with their own selection
    /// state.
    /// </summary>
    partial void OnPassendeRechnungenChanged(ObservableCollection<PassendeRechnungSelectionItem> value) => UpdateSummen();
    /// <summary>
    /// Runs on every account selection, including the automatic one in LoadKontenAsync.
    /// </summary>
    partial void OnSelectedKontoChanged(Konto? value)
    {
        if (value is null)
        {
            ErlaubteZahlungsarten = new ObservableCollection<Zahlungsart>();
            ZuordnungCommand.NotifyCanExecuteChanged();
            return;
        }

        value.EnsureErlaubteZahlungsarten();
        // Sorted by enum value so the list order is stable.
        var erlaubte = value.ErlaubteZahlungsarten
            .OrderBy(x => x)
            .ToList();

        ErlaubteZahlungsarten = new ObservableCollection<Zahlungsart>(erlaubte);
        // Moves the payment to the first allowed method; if none is allowed, FirstOrDefault gives
        // the enum's default value.
        if (!ErlaubteZahlungsarten.Contains(Zahlung.Zahlungsart))
        {
            Zahlung.Zahlungsart = ErlaubteZahlungsarten.FirstOrDefault();
        }
        ZuordnungCommand.NotifyCanExecuteChanged();
    }

}
