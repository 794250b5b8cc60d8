/*
 * Holds one row of read-only data for a bindable list: every property except IsSelected is
 * init-only, so values are fixed once the object initializer runs. Only IsSelected raises change
 * notifications, through ObservableObject, letting the view track which rows are chosen without
 * rebuilding them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels;

public sealed class MahnfallRowViewModel : ObservableObject
{
    private bool _isSelected;

    /// <summary>
    /// SetProperty stores the new value and raises PropertyChanged only when it differs from the
    /// current one, so setting the same value twice fires no second notification.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public Guid RechnungId { get; init; }

    public Guid? KundeId { get; init; }

    public string Rechnungsnummer { get; init; } = string.Empty;

    public string Kunde { get; init; } = string.Empty;

    public Mahnstufe? AktuelleMahnstufe { get; init; }

    public DateOnly Rechnungsdatum { get; init; }

    public DateOnly Faelligkeitsdatum { get; init; }

    public int TageUeberfaellig { get; init; }

    /// <summary>
    /// Each Money property starts as new(0), so an initializer that skips it still yields a zero
    /// amount.
    /// </summary>
    public Money OffenerBetrag { get; init; } = new(0);

    public Mahnstufe NaechsteMahnstufe { get; init; }

    public int BisherigeMahnungenZurNaechstenStufe { get; init; }

    public Money BisherigeMahngebuehren { get; init; } = new(0);

    public Money Mahngebuehr { get; init; } = new(0);

    public decimal VerzugszinsProzent { get; init; }

    public Money VerzugszinsBetrag { get; init; } = new(0);

    public DateOnly? LetzteMahnungAm { get; init; }

    public DateOnly FaelligAb { get; init; }

    public bool IstFaelligAmStichtag { get; init; }

    public string KundeAdresseZeile1 { get; init; } = string.Empty;

    public string KundeAdresseZeile2 { get; init; } = string.Empty;

    public string KundeAdresseZeile3 { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "B2C" when the initializer does not set it.
    /// </summary>
    public string KundeTyp { get; init; } = "B2C";
}
