/*
 * A numeric DataGrid column whose display and edit cells both pass the column instance as
 * ConverterParameter. The converters can then read this column's DecimalPlaces and Culture when
 * each value is converted, instead of relying on the binding culture. The templates build new
 * controls for every cell because recycling is turned off, and BindingPath is read when a cell is
 * built.
 */
# nullable enable

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PersonalRechnung.Converters;

namespace PersonalRechnung.Controls;

/// <summary>
/// Numerische Spalte mit kulturabhängiger Formatierung
/// </summary>
public class ProNumericColumn : DataGridTemplateColumn
{
    /// <summary>
    /// Datenbinding Pfad (z.B. "Betrag")
    /// </summary>
    public string BindingPath { get; set; } = "";

    /// <summary>
    /// Anzahl Dezimalstellen
    /// </summary>
    public int DecimalPlaces { get; set; } = 2;

    /// <summary>
    /// Kulturspezifische Formatierung
    /// </summary>
    public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

    /// <summary>
    /// Negative Werte hervorheben
    /// </summary>
    public bool HighlightNegative { get; set; } = true;

    public ProNumericColumn()
    {
        CellTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            var textBlock = new TextBlock();
            // NumericFormatConverter formats with "N" plus DecimalPlaces in Culture, so with
            // DecimalPlaces 2 and de-DE, 1234.5 displays as "1.234,50".
            textBlock[!TextBlock.TextProperty] = new Binding(BindingPath)
            {
                Converter = new NumericFormatConverter(),
                ConverterParameter = this
            };
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            textBlock.TextAlignment = TextAlignment.Right;
            textBlock.Margin = new Thickness(0, 0, 8, 0);
            return textBlock;
        }, supportsRecycling: false);

        CellEditingTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            var textBox = new TextBox();
            // Edits flow back to the source through NumericParseConverter, which also receives
            // this column as its parameter.
            textBox[!TextBox.TextProperty] = new Binding(BindingPath)
            {
                Mode = BindingMode.TwoWay,
                Converter = new NumericParseConverter(),
                ConverterParameter = this
            };
            textBox.HorizontalAlignment = HorizontalAlignment.Right;
            textBox.TextAlignment = TextAlignment.Right;
            return textBox;
        }, supportsRecycling: false);
    }
}
