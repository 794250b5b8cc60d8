using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace PersonalRechnung.Converters;

/// <summary>
/// Inverts a boolean value. Useful for binding IsReadOnly to IsSelected etc.
/// </summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }

        // Any non-bool value, null included, yields true.
        return true; // default: treat null as "not selected"
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }

        // ConvertBack maps a non-bool to false, so null does not round-trip to the same result as
        // Convert.
        return false;
    }
}
