/*
 * Avalonia one-way converter that divides a bound double by three; converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace PersonalRechnung.Converters;

public class DivideByThreeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed double matches, so 9.0 gives 3.0, while an int 9 or null falls through to
        // 0.0.
        if (value is double darkness)
            return darkness / 3;

        return 0.0;
    }
    
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
