/*
 * Backs the article editor dialog for both new and existing articles. The form works on a copy of
 * the article and holds the price as text, and the copy only reaches the service in the save
 * command. Saving runs in a fixed order: clear errors, check the name and price, then resolve or
 * check the article number. After that it writes through the service and reports the result
 * through the close callback. The tax-mode flag is loaded in the background after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels.Editoren;

/// <summary>
/// ViewModel für Neuanlage und Bearbeitung eines Artikels (ArtikelEditView).
/// </summary>
public partial class ArtikelEditViewModel : ViewModelBase
{
    private readonly IArtikelService _artikelService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    /// <summary>
    /// Called with true and the saved article after a successful save, or with false and null on
    /// cancel.
    /// </summary>
    private readonly Action<bool, Artikel?> _onClose;
    /// <summary>
    /// True when no article was passed in; it chooses between create and update when saving.
    /// </summary>
    private readonly bool _istNeu;

    /// <summary>
    /// The attribute only fires when the whole model is replaced; changes inside the model are
    /// passed on by the handler in the constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AktuellerMwStSatz))]
    private Artikel editingModel;

    /// <summary>
    /// The price is edited as culture-formatted text and only parsed on save.
    /// </summary>
    [ObservableProperty] private string standardPreisStr;
    [ObservableProperty] private string? numberError;
    [ObservableProperty] private string? priceError;
    [ObservableProperty] private string? errorText;
    /// <summary>
    /// Starts as true and stays so until the background load has read the tax mode.
    /// </summary>
    [ObservableProperty] private bool hatUnternehmerGenutzteKategorie = true;

    public string EditTitle => _istNeu ? "Neuer Artikel" : "Artikel bearbeiten";

    public IReadOnlyList<string> Einheiten { get; } =
        ["Stk.", "Std.", "lfd. m", "m", "m²", "m³", "kg", "g", "l", "Pauschal", "Tag", "Monat", "Set", "Paar"];

    public IReadOnlyList<SteuerKategorie> SteuerSammlung { get; } =
        [SteuerKategorie.Steuerfrei, SteuerKategorie.Ermaessigt7, SteuerKategorie.Regulaer19];

    /// <summary>
    /// The VAT rate of the chosen category, for example the rate of the 19 % category.
    /// </summary>
    public decimal AktuellerMwStSatz => EditingModel.Kategorie.GetProzentsatz();

    public ArtikelEditViewModel(IArtikelService artikelService, EigeneDatenStorageService eigeneDatenStorageService, Artikel? artikel, Action<bool, Artikel?> onClose)
    {
        _artikelService = artikelService;
        _eigeneDatenStorageService = eigeneDatenStorageService;
        _onClose = onClose;
        _istNeu = artikel is null;

        // Kopie bearbeiten, damit Abbrechen die Liste unverändert lässt.
        editingModel = artikel is null
            ? new Artikel { Einheit = Einheiten[0], Kategorie = SteuerKategorie.Regulaer19 }
            : new Artikel
            {
                Id = artikel.Id,
                Nummer = artikel.Nummer,
                Bezeichnung = artikel.Bezeichnung,
                Beschreibung = artikel.Beschreibung,
                Einheit = artikel.Einheit,
                Standardpreis = artikel.Standardpreis,
                Kategorie = artikel.Kategorie,
                IstAuslaufartikel = artikel.IstAuslaufartikel,
                IstNichtLieferbar = artikel.IstNichtLieferbar,
                IstGelistet = artikel.IstGelistet
            };
        // The handler is attached only to the initial model object.
        editingModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Artikel.Kategorie)) OnPropertyChanged(nameof(AktuellerMwStSatz));
        };
        // Two decimals in the current culture, so a price of 12.5 shows as "12,50" under a German
        // culture.
        standardPreisStr = editingModel.Standardpreis.ToDecimal().ToString("0.00", CultureInfo.CurrentCulture);

        // Not awaited; a load failure leaves the flag at its default.
        LadeSteuermodusAsync().FireAndForget();
    }

    private async Task LadeSteuermodusAsync()
    {
        var daten = await _eigeneDatenStorageService.LoadAsync();
        // Small businesses get false here, which turns the flag off.
        HatUnternehmerGenutzteKategorie = !daten.IstKleinunternehmer;
    }

    [RelayCommand]
    private async Task SpeicherAsync()
    {
        // Earlier messages are cleared so only the errors of this attempt remain.
        ErrorText = null;
        NumberError = null;
        PriceError = null;

        if (string.IsNullOrWhiteSpace(EditingModel.Bezeichnung))
        {
            ErrorText = "Bitte eine Bezeichnung eingeben.";
            return;
        }

        // NumberStyles.Number accepts group separators and a sign, so "1.234,50" parses to 1234.50
        // under a German culture; negative values are rejected.
        if (!decimal.TryParse(StandardPreisStr, NumberStyles.Number, CultureInfo.CurrentCulture, out var preis) || preis < 0)
        {
            PriceError = "Bitte einen gültigen Preis eingeben.";
            return;
        }

        try
        {
            // A null number becomes empty, and surrounding spaces are removed before the
            // uniqueness check.
            EditingModel.Nummer = EditingModel.Nummer?.Trim() ?? string.Empty;
            if (EditingModel.Nummer.Length == 0)
            {
                // A blank number is filled with the next generated one and is not checked again.
                EditingModel.Nummer = await _artikelService.GetNextArtikelnummerAsync();
            }
            else if (await _artikelService.ArtikelNummerExistsAsync(EditingModel.Nummer, EditingModel.Id))
            {
                NumberError = "Diese Artikelnummer ist bereits vergeben.";
                return;
            }

            // Set only after every check has passed, so a failed attempt leaves the model's price
            // unchanged.
            EditingModel.Standardpreis = Money.FromDecimal(preis);
            var gespeichert = _istNeu
                ? await _artikelService.CreateAsync(EditingModel)
                : await _artikelService.UpdateAsync(EditingModel);
            _onClose(true, gespeichert);
        }
        catch (Exception ex)
        {
            // Service errors are shown in the form and the dialog stays open.
            ErrorText = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => _onClose(false, null);
}
