/*
 * Returns NegativeBrush for numbers below zero and null otherwise, so a bound brush property falls
 * back to its default for zero, positive, null and non-numeric values. ConvertBack returns its
 * input unchanged.
 */
# nullable enable

using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PersonalRechnung.Converters;

/// <summary>
/// Färbt negative Beträge/Zahlen rot, ansonsten wird der Pinsel zurückgesetzt (null).
/// Akzeptiert decimal/double/float/int/long oder null. Liefert null für nicht-numerische Werte.
/// </summary>
public sealed class NegativeAmountToBrushConverter : IValueConverter
{
    // Anpassbarer Pinsel für negative Werte
    public IBrush? NegativeBrush { get; set; } = Brushes.Red;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) return null;

        if (TryGetDecimal(value, out var amount) && amount < 0m)
        {
            return NegativeBrush;
        }

        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value;
    }

    /// <summary>
    /// Recognizes only decimal, double, float, int and long; other types such as short or Money
    /// return false. A double or float cast to decimal throws OverflowException for NaN, infinity
    /// or values outside decimal's range.
    /// </summary>
    private static bool TryGetDecimal(object value, out decimal amount)
    {
        switch (value)
        {
            case decimal d:
                amount = d; return true;
            case double db:
                amount = (decimal)db; return true;
            case float f:
                amount = (decimal)f; return true;
            case int i:
                amount = i; return true;
            case long l:
                amount = l; return true;
            default:
                amount = 0m; return false;
        }
    }
}
