using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels.Editoren;

/// <summary>
/// ViewModel für eine einzelne Position (Rechnung oder Mahngebühr) in der
/// interaktiven Zahlungs-zu-Rechnungs-Zuordnung. Ist
/// <see cref="MahnungId"/> gesetzt, repraesentiert die Position eine Mahngebühr.
/// </summary>
public partial class ZahlungsZuordnungViewModel : ObservableObject
{
    [ObservableProperty]
    private Guid rechnungId;

    [ObservableProperty]
    private Guid? mahnungId;

    [ObservableProperty]
    private MahnNebenforderungArt? mahnPostenArt;

    [ObservableProperty]
    private string rechnungsnummer = string.Empty;

    [ObservableProperty]
    private string kundenname = string.Empty;

    [ObservableProperty]
    private Money offenerBetrag;

    [ObservableProperty]
    private Money betrag;

    /// <summary>
    /// Derived on every read, with no backing field. Setting MahnungId raises change notification
    /// only for MahnungId, not for this property.
    /// </summary>
    public bool IsMahngebuehr => MahnungId.HasValue;
}
