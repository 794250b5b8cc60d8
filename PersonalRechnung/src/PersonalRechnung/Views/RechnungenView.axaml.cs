/*
 * Code-behind that forwards DataGrid events to the RechnungenViewModel in the grid's DataContext:
 * a double-tap runs RechnungAnzeigenCommand with the selected Rechnung, and column sorting goes to
 * the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Views;

public partial class RechnungenView : UserControl
{
    public RechnungenView()
    {
        InitializeComponent();
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
            return;

        if (dataGrid.SelectedItem is not Rechnung rechnung)
            return;

        if (dataGrid.DataContext is not RechnungenViewModel viewModel)
            return;

        viewModel.RechnungAnzeigenCommand.Execute(rechnung);
    }

    private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        if (sender is not DataGrid { DataContext: RechnungenViewModel viewModel })
            return;

        var propertyName = e.Column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(propertyName))
            return;

        if (!viewModel.IstSortierbar(propertyName))
            return;

        // Marking the event handled stops the grid's own sort, so only the view model's order
        // applies; columns without a SortMemberPath, or ones IstSortierbar rejects, keep the
        // default grid sorting.
        e.Handled = true;
        viewModel.SortiereNach(propertyName);
    }
}
