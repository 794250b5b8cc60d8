/*
 * Converts Money to culture-formatted text with two decimals, and parses edited text back into
 * Money. Parsing tries the binding culture first, then German, then invariant rules, and finally
 * infers the separators from their positions. On any failure the display becomes empty text and
 * the write-back returns DoNothing, so the bound value stays unchanged instead of raising an
 * error.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PersonalRechnung.Core;

namespace PersonalRechnung.Converters {
    /// <summary>
    /// Konvertiert zwischen Money und String für DataGrid-Bindings.
    /// </summary>
    public sealed class MoneyConverter : IValueConverter {
        // Fallback: Deutsch als Standard-Kultur, falls culture/parameter null sind
        private static readonly CultureInfo DefaultCulture = new CultureInfo("de-DE");

        /// <summary>
        /// Null, non-Money values and exceptions all display as empty text; for example 1234.5
        /// under de-DE becomes "1.234,50".
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, CultureInfo? culture) {
            if (value == null)
                return string.Empty;

            try {
                if (value is Money m) {
                    var cultureInfo = culture ?? DefaultCulture;
                    // Formatiere mit zwei Dezimalstellen gemäß Kultur (z. B. de-DE: Komma)
                    var decimalValue = m.ToDecimal();
                    return decimalValue.ToString("N2", cultureInfo);
                }
                return string.Empty;
            } catch {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo? culture) {
            if (value == null)
                return BindingOperations.DoNothing;

            try {
                if (value is string s) {
                    if (string.IsNullOrWhiteSpace(s))
                        return BindingOperations.DoNothing;

                    var cultureInfo = culture ?? DefaultCulture;

                    // Bereinige typische Formatierungselemente
                    var trimmed = s.Replace("€", "", StringComparison.Ordinal)
                                   .Replace(" ", "", StringComparison.Ordinal)
                                   .Replace("\u00A0", "", StringComparison.Ordinal)
                                   .Trim();

                    // Versuche zuerst kulturabhängiges Parsing
                    if (decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, cultureInfo, out var d)) {
                        return Money.FromDecimal(d);
                    }

                    // Fallback: deutsche Parsing-Regeln
                    if (decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, DefaultCulture, out d)) {
                        return Money.FromDecimal(d);
                    }

                    // Letzter Fallback: invariant (Punkt als Dezimaltrennzeichen)
                    if (decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) {
                        return Money.FromDecimal(d);
                    }

                    // Normalisiere gemischte Eingaben (z. B. "1.234,56" oder "1,234.56")
                    var lastComma = trimmed.LastIndexOf(',');
                    var lastDot = trimmed.LastIndexOf('.');
                    if (lastComma >= 0 || lastDot >= 0) {
                        // Whichever separator appears last is taken as the decimal separator:
                        // "1.234,56" drops the dots and becomes "1234.56", and "1,234.56" drops
                        // the commas and becomes the same value.
                        var decimalSeparator = lastComma > lastDot ? ',' : '.';
                        var thousandsSeparator = decimalSeparator == ',' ? '.' : ',';
                        var normalized = trimmed.Replace(thousandsSeparator.ToString(), "", StringComparison.Ordinal)
                                               .Replace(decimalSeparator, '.');

                        // If this last invariant parse also fails, the method falls through to
                        // DoNothing.
                        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) {
                            return Money.FromDecimal(d);
                        }
                    }

                    // Parsen fehlgeschlagen -> Binding nicht ändern
                    return BindingOperations.DoNothing;
                }

                return BindingOperations.DoNothing;
            } catch {
                return BindingOperations.DoNothing;
            }
        }
    }
}
