/*
 * Stores one dunning stage's settings: the stage, days after the due date, fee and optional text
 * block. Each setter raises PropertyChanged only when the value changes, and
 * MahnPolicyEinstellungen relays that as a change of Stufen.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class MahnPolicyStufeEinstellung : ObservableObject
{
    private Mahnstufe _stufe;
    private int _tageNachFaelligkeit;
    private decimal _gebuehr;
    private string? _textbaustein;

    public Mahnstufe Stufe
    {
        get => _stufe;
        set => SetProperty(ref _stufe, value);
    }

    public int TageNachFaelligkeit
    {
        get => _tageNachFaelligkeit;
        set => SetProperty(ref _tageNachFaelligkeit, value);
    }

    public decimal Gebuehr
    {
        get => _gebuehr;
        set => SetProperty(ref _gebuehr, value);
    }

    public string? Textbaustein
    {
        get => _textbaustein;
        set => SetProperty(ref _textbaustein, value);
    }
}
