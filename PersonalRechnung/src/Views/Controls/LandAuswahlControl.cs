using System;
using Avalonia.Controls;
using PersonalRechnung.Localization;

namespace PersonalRechnung;

/// <summary>
/// Eingabe des Landes einer Adresse mit Vorschlägen; freie Eingabe bleibt möglich.
/// </summary>
public class LandAuswahlControl : AutoCompleteBox
{
    private static readonly LandOption[] Laender =
    {
        new("DE", "Deutschland"),
        new("AT", "Österreich"),
        new("CH", "Schweiz"),
    };

    /// <summary>
    /// Reuses the AutoCompleteBox theme. Without this the derived type would match no style.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(AutoCompleteBox);

    public LandAuswahlControl()
    {
        FilterMode = AutoCompleteFilterMode.StartsWith;
        // Only the names are offered. The codes play no part in the suggestions.
        ItemsSource = Array.ConvertAll(Laender, l => l.Name);
    }
}
