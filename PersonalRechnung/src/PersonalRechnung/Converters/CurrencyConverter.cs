using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Core;

namespace PersonalRechnung.Converters;

/// <summary>
/// Converts a numeric amount to a currency-formatted string using the given culture.
/// </summary>
public sealed class CurrencyConverter : IValueConverter
{
    /// <summary>
    /// When set to <c>true</c> a zero amount is rendered as an empty string instead of a formatted zero.
    /// </summary>
    public bool HideZero { get; set; }

    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (!TryGetDecimal(value, out var amount))
        {
            return string.Empty;
        }

        // This runs after conversion, so an int 0 and a double 0.0 are hidden alike.
        if (HideZero && amount == decimal.Zero)
        {
            return string.Empty;
        }

        // "C" takes symbol and decimal places from the culture; a null culture falls back to the
        // current culture.
        return amount.ToString("C", culture);
    }

    public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        return value;
    }

    private static bool TryGetDecimal(object value, out decimal amount)
    {
        switch (value)
        {
            case decimal d:
                amount = d;
                return true;
            case double d:
                // Casting NaN, infinity or a double beyond the decimal range throws
                // OverflowException here.
                amount = (decimal)d;
                return true;
            case float f:
                amount = (decimal)f;
                return true;
            case int i:
                amount = i;
                return true;
            case long l:
                amount = l;
                return true;
            // Other numeric types such as short or byte land here and render as an empty string.
            default:
                amount = default;
                return false;
        }
    }
}
