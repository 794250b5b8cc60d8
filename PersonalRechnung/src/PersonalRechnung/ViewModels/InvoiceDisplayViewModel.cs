/*
 * A view model that looks up a single invoice by its invoice number and prepares it for display,
 * including net/tax/gross totals and a per-rate tax breakdown. LoadAsync fetches the invoice
 * through the service and sets SelectedRechnung. The change hook for SelectedRechnung then
 * rebuilds the tax groups and raises change notifications for every property derived from it. Each
 * change of Rechnungsnummer, whether typed or set in code, reloads the number suggestions in the
 * background.
 */
using System;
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

namespace PersonalRechnung.ViewModels;

public partial class InvoiceDisplayViewModel : ViewModelBase
{
    private readonly IRechnungService _rechnungService;

    public InvoiceDisplayViewModel(IRechnungService rechnungService)
    {
        _rechnungService = rechnungService;

        // Both loads start without being awaited. At this point Rechnungsnummer is still empty, so
        // LoadAsync only clears the display.
        LoadVorschlaegeAsync().FireAndForget();
        LoadAsync().FireAndForget();
    }

    [ObservableProperty]
    private ObservableCollection<Rechnung> rechnungen = new();

    [ObservableProperty]
    private Rechnung? selectedRechnung;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? userMessage;

    [ObservableProperty]
    private string rechnungsnummer = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> rechnungsnummerVorschlaege = new();

    [ObservableProperty]
    private bool showSearch = true;

    [ObservableProperty]
    private ObservableCollection<InvoiceTaxGroupLine> steuergruppen = new();

    /// <summary>
    /// Small-business status comes from either the invoice type or the invoice's own flag, so
    /// either one alone suppresses the tax breakdown.
    /// </summary>
    public bool IsKleinunternehmer => SelectedRechnung?.Rechnungstyp == Rechnungstyp.Kleinunternehmer || (SelectedRechnung?.IsKleinunternehmer ?? false);
    public bool ShowSteuergruppen => SelectedRechnung is not null && !IsKleinunternehmer;
    /// <summary>
    /// The invoice's own billing address wins over the customer's postal address.
    /// </summary>
    public Adresse? AktuelleAdresse => SelectedRechnung?.Rechnungsadresse ?? SelectedRechnung?.Kunde?.Postadresse;

    /// <summary>
    /// Shown only when the open amount is positive; zero or negative hides it.
    /// </summary>
    public bool ShowOffenerBetrag => SelectedRechnung is not null && SelectedRechnung.OffenerBetrag.Cents > 0;

    public Money PositionenNettoGesamt => SumPositionen(p => p.Summe);
    public Money PositionenSteuerGesamt => SumPositionen(p => p.Steuerbetrag);
    public Money PositionenBruttoGesamt => PositionenNettoGesamt + PositionenSteuerGesamt;

    /// <summary>
    /// Returns zero when nothing is selected or there are no positions. For example, two positions
    /// with Summe 100 and 50 give 150.
    /// </summary>
    private Money SumPositionen(Func<Position, Money> selector)
    {
        if (SelectedRechnung?.Positionen is null)
            return new Money(0);

        var sum = new Money(0);
        foreach (var p in SelectedRechnung.Positionen)
        {
            sum += selector(p);
        }

        return sum;
    }

    private void BuildSteuergruppen()
    {
        // Clearing first keeps groups from a previously selected invoice out of an unselected or
        // small-business invoice.
        Steuergruppen.Clear();

        if (SelectedRechnung is null)
            return;

        if (IsKleinunternehmer)
            return;

        var positions = SelectedRechnung.Positionen ?? new System.Collections.Generic.List<Position>();

        // Deterministische Reihenfolge (keine dynamische System-Taxonomie)
        foreach (var satz in new[] { 0, 7, 19 })
        {
            var group = positions.Where(p => p.SteuersatzWert == satz).ToList();

            var netto = new Money(0);
            var steuer = new Money(0);

            foreach (var p in group)
            {
                netto += p.Summe;
                steuer += p.Steuerbetrag;
            }

            Steuergruppen.Add(new InvoiceTaxGroupLine
            {
                Satz = satz,
                Netto = netto,
                Steuer = steuer
            });
        }
    }

    public void SetCurrentRechnung(Rechnung rechnung)
    {
        // Null is ignored and the current display stays as it is.
        if (rechnung is null)
            return;

        // Setting the number also reloads suggestions through OnRechnungsnummerChanged before the
        // load starts.
        Rechnungsnummer = rechnung.Rechnungsnummer ?? string.Empty;
		LoadAsync().FireAndForget();
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            UserMessage = null;

			var term = Rechnungsnummer?.Trim();
			
			// A blank or whitespace-only number clears the result instead of querying the service.
			if (string.IsNullOrWhiteSpace(term))
			{
                Rechnungen.Clear();
                SelectedRechnung = null;
				return;
			}

			var rechnung = await _rechnungService.GetByRechnungsnummerAsync(term, ct);

			if (rechnung is null)
			{
                Rechnungen.Clear();
                SelectedRechnung = null;
				UserMessage = AppText.Format("Invoice_Error_NotFound", term!);
				return;
			}

			// Immer genau ein Treffer → direkt anzeigen (ohne ListView/„Open“)
			Rechnungen = new ObservableCollection<Rechnung> { rechnung };
			SelectedRechnung = rechnung;
			// Writes back the stored spelling of the number, which triggers one more suggestion
			// reload.
			Rechnungsnummer = rechnung.Rechnungsnummer ?? string.Empty;
        }
        catch (Exception ex)
        {
            // A failure shows only the message; the previous selection and list are left
            // untouched.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SucheNachRechnungsnummer(CancellationToken ct = default)
    {
        // Suche über Nummer nutzt die gleiche Logik wie LoadAsync
        await LoadAsync(ct);
    }

    private async Task LoadVorschlaegeAsync(string? suchtext = null, CancellationToken ct = default)
    {
        try
        {
            // Without an explicit search text, the current number is used, and at most 25
            // suggestions are requested.
            var list = await _rechnungService.GetRechnungsnummerVorschlaegeAsync(suchtext ?? Rechnungsnummer, 25, ct);
            RechnungsnummerVorschlaege = new ObservableCollection<string>(list);
        }
        catch
        {
            // Vorschläge sind optional – nicht die gesamte UI blockieren
        }
    }

    partial void OnSelectedRechnungChanged(Rechnung? value)
    {
        if (value is not null)
            Rechnungsnummer = value.Rechnungsnummer ?? string.Empty;

        BuildSteuergruppen();

        // These properties are computed from SelectedRechnung and have no change events of their
        // own, so without these calls the view would keep showing stale totals.
        OnPropertyChanged(nameof(IsKleinunternehmer));
        OnPropertyChanged(nameof(ShowSteuergruppen));
        OnPropertyChanged(nameof(AktuelleAdresse));
        OnPropertyChanged(nameof(ShowOffenerBetrag));
        OnPropertyChanged(nameof(PositionenNettoGesamt));
        OnPropertyChanged(nameof(PositionenSteuerGesamt));
        OnPropertyChanged(nameof(PositionenBruttoGesamt));
    }

    partial void OnRechnungsnummerChanged(string value)
    {
        LoadVorschlaegeAsync(value).FireAndForget();
    }
}

/// <summary>
/// One row of the tax breakdown; Brutto is recomputed from Netto and Steuer on each read.
/// </summary>
public sealed class InvoiceTaxGroupLine
{
	public int Satz { get; init; }
	public Money Netto { get; init; } = new Money(0);
	public Money Steuer { get; init; } = new Money(0);
	public Money Brutto => Netto + Steuer;
}
