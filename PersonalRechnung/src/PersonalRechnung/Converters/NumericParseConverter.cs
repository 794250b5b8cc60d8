/*
 * Converts text typed into a ProNumericColumn cell back into a number, parsing it with that
 * column's own culture. The forward direction is handed unchanged to a new NumericFormatConverter.
 */
# nullable enable

using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Controls;

namespace PersonalRechnung.Converters;

/// <summary>
/// Liest die Eingabe einer <see cref="ProNumericColumn"/> mit deren Kultur zurück in die Zahl
/// </summary>
public class NumericParseConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        return new NumericFormatConverter().Convert(value, targetType, parameter, culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        // The column's culture wins, then the binding's culture, then the current culture.
        var kultur = (parameter as ProNumericColumn)?.Culture ?? culture ?? CultureInfo.CurrentCulture;
        // Null, empty or unparsable text makes the binding do nothing, so the bound source keeps
        // its previous value.
        if (!decimal.TryParse(value as string, NumberStyles.Number, kultur, out var zahl))
            return BindingOperations.DoNothing;

        // For a Nullable target such as decimal?, the number is converted to the underlying type.
        return System.Convert.ChangeType(zahl, Nullable.GetUnderlyingType(targetType) ?? targetType, kultur);
    }
}
