/*
 * A DataGrid template column that displays the value at BindingPath as right-aligned text with two
 * fixed decimals, and edits it in a right-aligned text box bound two-way to the same path. Both
 * templates read BindingPath each time a cell is built, not in the constructor, so setting the
 * property after construction still takes effect.
 */
# nullable enable

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PersonalRechnung.Controls;

public class MoneyColumn : DataGridTemplateColumn
{
    public string BindingPath { get; set; } = "";

    public MoneyColumn()
    {
        CellTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            var textBlock = new TextBlock();
            // The "F2" format always gives two decimals without thousands grouping, so 1234.5
            // shows as 1234.50.
            textBlock[!TextBlock.TextProperty] = new Binding(BindingPath) { StringFormat = "F2" };
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.TextAlignment = TextAlignment.Right;
            textBlock.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            return textBlock;
        }, supportsRecycling: false);

        CellEditingTemplate = new FuncDataTemplate<object>((item, _) =>
        {
            var tb = new TextBox();
            // This binding has no converter or format, so the editor shows the raw value text and
            // typed text goes back through the binding's default conversion.
            tb[!TextBox.TextProperty] = new Binding(BindingPath) { Mode = BindingMode.TwoWay };
            tb.HorizontalAlignment = HorizontalAlignment.Right;
            tb.TextAlignment = TextAlignment.Right;
            tb.VerticalAlignment = VerticalAlignment.Center;
            return tb;
        }, supportsRecycling: false);
    }
}
