/*
 * Displays a SteuerKategorie as its percentage rate on a date taken from the converter parameter:
 * a DateOnly, a DateTime, or today otherwise. Typed percentages are mapped back to a category by
 * comparing them with the US0 and US1 rates on that same date. Both directions are marked
 * Obsolete.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Converters;

/// <summary>
/// Konvertiert SteuerKategorie ? Prozent-String (z.B. "19 %")
/// </summary>
public sealed class SteuersatzToPercentConverter : IValueConverter {
    [Obsolete]
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        var date = parameter switch {
            DateOnly d => d,
            DateTime ts => DateOnly.FromDateTime(ts),
            _ => DateOnly.FromDateTime(DateTime.Today)
        };

        if (value is SteuerKategorie k) {
            // Verwende bitte die neue Extension-Methode: GetProzentsatz(date)
            return $"{k.GetProzentsatz(date):0.##} %";
        }

        return string.Empty;
    }

    [Obsolete]
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
        var date = parameter switch {
            DateOnly d => d,
            DateTime ts => DateOnly.FromDateTime(ts),
            _ => DateOnly.FromDateTime(DateTime.Today)
        };

        // Both reference rates are read for the parameter date, so a typed "7" matches US1 only if
        // 7 is the US1 rate on that date.
        var full = SteuerKategorie.US0.GetProzentsatz(date);
        var red = SteuerKategorie.US1.GetProzentsatz(date);

        // Non-string input maps to US0, the same result as unparseable text.
        if (value is not string s)
            return SteuerKategorie.US0;

        var cleaned = s.Replace("%", string.Empty).Trim();

        // Tries the binding culture first and then invariant rules, so "7,5" under de-DE parses as
        // 7.5.
        if (!decimal.TryParse(cleaned, NumberStyles.Number, culture, out var parsed) &&
            !decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            return SteuerKategorie.US0;

        // Zero means exempt. US1 is checked before US0, so if both rates are equal the result is
        // US1, and any other number, such as 16 when US0 is 19, falls back to US0.
        if (parsed == 0m) return SteuerKategorie.Befreit;
        if (parsed == red) return SteuerKategorie.US1;
        if (parsed == full) return SteuerKategorie.US0;

        return SteuerKategorie.US0;
    }
}
