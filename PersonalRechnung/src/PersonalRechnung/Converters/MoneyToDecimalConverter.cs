/*
 * Bridges Money and nullable decimal for numeric editors. Non-Money values display as null, a
 * cleared editor (null) writes back Money.Zero, and any non-decimal input leaves the source
 * untouched.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Core;

namespace PersonalRechnung.Converters;

/// <summary>
/// Converter: Money <-> decimal für CurrencyTextBox/NumericUpDown
/// </summary>
public sealed class MoneyToDecimalConverter : IValueConverter {
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        return value is Money m ? (decimal?)m.ToDecimal() : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
        if (value == null) return Money.Zero();

        if (value is decimal d) {
            return Money.FromDecimal(d);
        }

        return BindingOperations.DoNothing;
    }
}
