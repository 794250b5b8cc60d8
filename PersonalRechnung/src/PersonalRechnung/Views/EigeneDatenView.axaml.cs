/*
 * Loads the control's XAML layout, then appends three template columns to the edition matrix grid,
 * each bound to its own status property.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

/// <summary>
/// Code-behind for <see cref="EigeneDatenView"/>.
/// </summary>
public partial class EigeneDatenView : UserControl
{
    public EigeneDatenView()
    {
        // This must run first, because the grid only exists once the layout is loaded.
        this.InitializeComponent();

        // Die Haken-Spalten der Editionsmatrix kommen aus CreateStatusCellTemplate (EigeneDatenView.2.axaml.cs).
        var matrix = this.FindControl<DataGrid>("EditionMatrixGrid");
        foreach (var (kopf, pfad) in new[] { ("Frei", "InFrei"), ("Basis", "InBasis"), ("Pro", "InPro") })
        {
            // If no grid has that name, the lookup yields null and no columns are added.
            matrix?.Columns.Add(new DataGridTemplateColumn { Header = kopf, CellTemplate = CreateStatusCellTemplate(pfad) });
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
