/*
 * Avalonia converter that yields true for any non-null bound value and false for null. It ignores
 * content, so an empty string or zero still gives true, and converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Data;

namespace PersonalRechnung.Converters;

public sealed class IsNotNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return false;
        }
        // Hier prüfen wir, ob der Wert nicht null ist.
        return true;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
