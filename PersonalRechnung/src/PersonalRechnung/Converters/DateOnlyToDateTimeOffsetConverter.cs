/*
 * Avalonia converter between DateOnly and DateTimeOffset. Going forward it adds midnight, going
 * back it drops the time, and any other input type gives null.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Data;

namespace PersonalRechnung.Converters;

public class DateOnlyToDateTimeOffsetConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DateOnly dateOnly)
        {
            // ToDateTime yields a DateTime of Kind Unspecified, so the DateTimeOffset constructor
            // treats it as local time and applies the local offset.
            return new DateTimeOffset(dateOnly.ToDateTime(TimeOnly.MinValue));
        }
        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DateTimeOffset dateTimeOffset)
        {
            // DateTime is the clock time in the value's own offset, so the calendar date is kept
            // without converting to local time.
            return DateOnly.FromDateTime(dateTimeOffset.DateTime);
        }
        return null;
    }
}
