/*
 * Shows a view with the list of accounts and a running ledger for the selected account. Loading
 * fetches all accounts through the service and selects the first one without firing the change
 * handler. It then builds movement rows ordered by date and id, each with a cumulative balance. A
 * one-slot semaphore lets only one service call run at a time, and a version counter discards
 * movement results from a load that a newer load has overtaken. The editor commands create an edit
 * view model whose callback closes the editor and reloads after a save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using PersonalRechnung.ViewModels.Editoren;

namespace PersonalRechnung.ViewModels;

public partial class KontenViewModel : ViewModelBase
{
    private readonly IKontoService _kontoService;
    /// <summary>
    /// Allows one service call at a time; each release sits in a finally block so a failing call
    /// cannot block later ones.
    /// </summary>
    private readonly SemaphoreSlim _serviceCallGate = new(1, 1);
    /// <summary>
    /// Set while LoadAsync assigns the selection, so OnSelectedKontoChanged does not start a second
    /// movements load next to the one LoadAsync awaits.
    /// </summary>
    private bool _suppressSelectedKontoChanged;
    /// <summary>
    /// Each movements load captures the incremented value; if load 1 finishes after load 2 has
    /// started, 1 differs from 2 and load 1 adds no rows.
    /// </summary>
    private int _bewegungenLoadVersion;

    [ObservableProperty]
    private ObservableCollection<Konto> konten = new();

    [ObservableProperty]
    private Konto? selectedKonto;

    [ObservableProperty]
    private ObservableCollection<KontoBewegungRowViewModel> bewegungen = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private KontoEditViewModel? kontoEditor;

    /// <summary>
    /// The last row holds the cumulative sum of all amounts, so its balance is the current one;
    /// with no rows it is zero.
    /// </summary>
    public Money AktuellerKontostand
        => Bewegungen.Count == 0
            ? new Money(0)
            : Bewegungen[^1].Kontostand;

    public KontenViewModel(IKontoService kontoService)
    {
        _kontoService = kontoService;
        // Not awaited, so the constructor returns before any data arrives; failures end up in
        // ErrorMessage through the catch in LoadAsync.
        LoadAsync().FireAndForget();
    }

    private bool CanLoad() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // Prevent concurrent service calls.
            await _serviceCallGate.WaitAsync(ct);

            IReadOnlyList<Konto> all;
            try
            {
                all = await _kontoService.GetAllAsync(ct);
            }
            finally
            {
                _serviceCallGate.Release();
            }

            Konten = new ObservableCollection<Konto>(all);

            _suppressSelectedKontoChanged = true;
            // Null when the service returns no accounts, and LoadBewegungenAsync then only clears
            // the rows.
            SelectedKonto = all.FirstOrDefault();
            _suppressSelectedKontoChanged = false;

            await LoadBewegungenAsync(ct);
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

    private async Task LoadBewegungenAsync(CancellationToken ct = default)
    {
        var version = ++_bewegungenLoadVersion;
        // Clears the rows before the null check, so a missing selection shows an empty ledger and
        // a zero balance.
        Bewegungen.Clear();
        OnPropertyChanged(nameof(AktuellerKontostand));

        if (SelectedKonto is null)
            return;

        try
        {
            await _serviceCallGate.WaitAsync(ct);
            IReadOnlyList<Zahlung> zahlungen;
            try
            {
                zahlungen = await _kontoService.GetBewegungenAsync(SelectedKonto.Id, ct);
            }
            finally
            {
                _serviceCallGate.Release();
            }

            if (version != _bewegungenLoadVersion)
                return;

            var saldo = new Money(0);

            foreach (var z in zahlungen.OrderBy(z => z.Datum).ThenBy(z => z.Id))
            {
                // Amounts of +5000 and -2000 cents give balances of 5000 and 3000, with Eingang
                // 5000 in the first row and Ausgang 2000 in the second.
                saldo += z.Betrag;

                // The booking text falls back from Referenz to Notiz to a localized default. A
                // zero amount fills neither Eingang nor Ausgang.
                Bewegungen.Add(new KontoBewegungRowViewModel
                {
                    Datum = z.Datum,
                    Buchungstext = z.Referenz ?? z.Notiz ?? AppText.Get("Konten_BookingText_Payment"),
                    Eingang = z.Betrag.Cents > 0 ? z.Betrag : new Money(0),
                    Ausgang = z.Betrag.Cents < 0 ? new Money(Math.Abs(z.Betrag.Cents)) : new Money(0),
                    Kontostand = saldo
                });
            }

            OnPropertyChanged(nameof(AktuellerKontostand));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    partial void OnSelectedKontoChanged(Konto? value)
    {
        // The edit command depends on the selection, so its availability is refreshed even when
        // the reload is suppressed.
        KontoBearbeitenCommand.NotifyCanExecuteChanged();

        if (_suppressSelectedKontoChanged)
            return;

        LoadBewegungenAsync().FireAndForget();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Both commands' CanExecute checks read IsBusy.
        LoadCommand.NotifyCanExecuteChanged();
        KontoBearbeitenCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void NeuesKonto()
    {
        KontoEditor = new KontoEditViewModel(_kontoService, konto: null, async (saved, _) =>
        {
            // The editor closes whether it was saved or cancelled. Only a save reloads, which
            // replaces Konten and selects the first account again.
            KontoEditor = null;
            if (!saved)
                return;

            await LoadAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(CanBearbeiten))]
    private void KontoBearbeiten()
    {
        if (SelectedKonto is null)
            return;

        KontoEditor = new KontoEditViewModel(_kontoService, SelectedKonto, async (saved, _) =>
        {
            KontoEditor = null;
            if (!saved)
                return;

            await LoadAsync();
        });
    }

    private bool CanBearbeiten() => SelectedKonto is not null && !IsBusy;

    /// <summary>
    /// Selects the account with the given id and opens the account editor for it.
    /// </summary>
    public async Task SelectAndOpenKontoAsync(Guid kontoId, CancellationToken ct = default)
    {
        if (Konten.Count == 0)
        {
            await LoadAsync(ct);
        }

        var konto = Konten.FirstOrDefault(k => k.Id == kontoId);
        if (konto is null)
        {
            // An account missing from the loaded list is fetched on its own and then appended
            // below.
            konto = await _kontoService.GetByIdAsync(kontoId, ct);
        }

        if (konto is null)
        {
            ErrorMessage = AppText.Get("Konto_Error_NotFound");
            return;
        }

        if (Konten.All(k => k.Id != konto.Id))
        {
            Konten.Add(konto);
        }

        // This assignment is not suppressed, so it starts a background movements load.
        SelectedKonto = konto;

        // If a load is still running, the account stays selected but no editor opens.
        if (!IsBusy && KontoBearbeitenCommand.CanExecute(null))
        {
            KontoBearbeitenCommand.Execute(null);
        }
    }
}

/// <summary>
/// One ledger row. Eingang and Ausgang are never negative, and Kontostand is the balance after this
/// movement.
/// </summary>
public sealed class KontoBewegungRowViewModel
{
    public DateOnly Datum { get; init; }
    public string Buchungstext { get; init; } = string.Empty;
    public Money Eingang { get; init; } = new(0);
    public Money Ausgang { get; init; } = new(0);
    public Money Kontostand { get; init; } = new(0);
}
