/*
 * Maps the four known RechnungsStatus values to display strings and back. Unknown enum values and
 * other objects fall back to ToString, and null displays as empty text.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Converters;

/// <summary>
/// Konvertiert RechnungsStatus zwischen Enum und Display-String
/// </summary>
public sealed class RechnungsStatusDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is RechnungsStatus status)
        {
            return status switch
            {
                RechnungsStatus.InBearbeitung => "In Bearbeitung",
                RechnungsStatus.Bezahlt => "Bezahlt",
                RechnungsStatus.Offen => "Offen",
                RechnungsStatus.Storniert => "Storniert",
                _ => value?.ToString() ?? string.Empty
            };
        }

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is already a status is passed through unchanged.
        if (value is RechnungsStatus status)
        {
            return status;
        }

        if (value is string str)
        {
            // Input is trimmed but compared case-sensitively, so " Offen " matches while "offen"
            // returns DoNothing and leaves the source unchanged.
            return str.Trim() switch
            {
                "In Bearbeitung" => RechnungsStatus.InBearbeitung,
                "Bezahlt" => RechnungsStatus.Bezahlt,
                "Offen" => RechnungsStatus.Offen,
                "Storniert" => RechnungsStatus.Storniert,
                _ => BindingOperations.DoNothing
            };
        }

        return BindingOperations.DoNothing;
    }
}
