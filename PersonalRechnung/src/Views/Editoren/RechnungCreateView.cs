/*
 * Loads the view's markup, then gives columns of the article grid and the line-item grid cell
 * templates built in code, with the unit-price column also getting a separate editing template.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.Editoren;

public partial class RechnungCreateView : UserControl
{
    public RechnungCreateView()
    {
        // Must run first, because the grids only exist once the markup is loaded.
        InitializeComponent();
        // Die Zellen baut der Code-Behind (RechnungCreateView.axaml.cs).
        var artikel = this.FindControl<DataGrid>("ArtikelGrid")!.Columns;
        ((DataGridTemplateColumn)artikel[0]).CellTemplate = new FuncDataTemplate<object>((_, _) => BuildArtikelnummerZelle());
        ((DataGridTemplateColumn)artikel[1]).CellTemplate = new FuncDataTemplate<object>((_, _) => BuildBezeichnungZelle());
        // Columns are picked by position, and the cast throws if a slot is not a template column;
        // column 0 is left as declared.
        var positionen = this.FindControl<DataGrid>("PositionenGrid")!.Columns;
        ((DataGridTemplateColumn)positionen[1]).CellTemplate = new FuncDataTemplate<object>((_, _) => BuildMengeEditor());
        ((DataGridTemplateColumn)positionen[2]).CellTemplate = new FuncDataTemplate<object>((_, _) => BuildEinheitEditor());
        ((DataGridTemplateColumn)positionen[3]).CellTemplate = new FuncDataTemplate<object>((_, _) => BuildEinzelpreisZelle());
        ((DataGridTemplateColumn)positionen[3]).CellEditingTemplate = new FuncDataTemplate<object>((_, _) => BuildEinzelpreisEditZelle());
    }

    /// <summary>
    /// Parses the markup for this class into its control tree.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
