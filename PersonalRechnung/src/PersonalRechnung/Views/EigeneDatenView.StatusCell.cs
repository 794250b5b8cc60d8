/*
 * Builds a grid cell that shows a bold check mark when a boolean property of the row's data is
 * true, and a cross mark otherwise. The template factory creates a fresh panel each time it is
 * used. Both marks bind to the same property path, and the cross mark's binding goes through an
 * inverting converter taken from resources.
 */
namespace PersonalRechnung.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

#pragma warning disable AVLN3001
public partial class EigeneDatenView : UserControl
{
    private FuncDataTemplate<object> CreateStatusCellTemplate(string propertyPath)
    {
        // Both template arguments are ignored, so the bindings resolve against the data context
        // the cell inherits.
        return new FuncDataTemplate<object>((_, _) => BuildStatusCell(propertyPath));
    }

    private Control BuildStatusCell(string propertyPath)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var checkMark = new TextBlock
        {
            Text = "✔",
            FontWeight = FontWeight.Bold
        };
        // The foreground is taken from a resource observable, so the colour updates when the
        // resource changes, for example on a theme switch.
        checkMark.Bind(TextBlock.ForegroundProperty, checkMark.GetResourceObservable("AppSemanticSuccessBrush"));
        checkMark.Bind(Visual.IsVisibleProperty, new Binding(propertyPath));
        panel.Children.Add(checkMark);

        var crossMark = new TextBlock
        {
            Text = "✘"
        };
        crossMark.Bind(TextBlock.ForegroundProperty, crossMark.GetResourceObservable("AppSemanticErrorBrush"));
        // This uses the same path as the check mark, and the converter inverts the value, so the
        // two marks swap visibility.
        crossMark.Bind(Visual.IsVisibleProperty, new Binding(propertyPath)
        {
            Converter = this.FindResource("InverseBooleanConverter") as IValueConverter
        });
        panel.Children.Add(crossMark);

        return panel;
    }
}
#pragma warning restore AVLN3001
