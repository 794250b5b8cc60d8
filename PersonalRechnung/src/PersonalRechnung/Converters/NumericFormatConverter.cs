/*
 * Formats numbers for ProNumericColumn cells using the column passed as parameter: "N" plus
 * DecimalPlaces in the column's Culture, ignoring the binding culture. ConvertBack returns its
 * input unchanged.
 */
# nullable enable

using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Controls;

namespace PersonalRechnung.Converters;

/// <summary>
/// Konvertiert numerische Werte mit Locale-spezifischer Formatierung
/// </summary>
public class NumericFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        // Without a column parameter, null stays null and other values use plain ToString; with a
        // column, null becomes empty text.
        if (parameter is not ProNumericColumn column)
        {
            return value?.ToString();
        }

        if (value == null)
            return "";

        // Values that are not numeric, such as strings, become 0, so they display as "0,00" with
        // DecimalPlaces 2 under de-DE.
        var number = ExtractDecimal(value);
        // For example DecimalPlaces 3 gives "N3", which formats -1234.5 under en-US as
        // "-1,234.500".
        var format = "N" + column.DecimalPlaces;
        return number.ToString(format, column.Culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        return value;
    }

    private static decimal ExtractDecimal(object? value)
    {
        return value switch
        {
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            int i => i,
            long l => l,
            _ => 0m
        };
    }
}
