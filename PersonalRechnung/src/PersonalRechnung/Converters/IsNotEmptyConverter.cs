/*
 * Avalonia converter that tells whether a bound value has content, testing int, string, collection
 * and other sequence in that order. Null and unrecognised types count as empty, and converting
 * back throws.
 */
using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Data;

namespace PersonalRechnung.Converters;

public sealed class IsNotEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null) return false;
        
        // Support int for quantity checks
        if (value is int intVal)
        {
            // Zero and negative quantities both count as empty.
            return intVal > 0;
        }
        
        // Support string checks too
        if (value is string strVal)
        {
            return !string.IsNullOrEmpty(strVal);
        }
        
        // Support collections
        if (value is ICollection collection)
        {
            // ICollection is tested before IEnumerable so the count is read without enumerating.
            return collection.Count > 0;
        }
        
        if (value is IEnumerable enumerable)
        {
            // Only the first element is requested, so a lazy sequence is advanced once, and the
            // enumerator is disposed if it implements IDisposable.
            var enumerator = enumerable.GetEnumerator();
            try
            {
                return enumerator.MoveNext();
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
