using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PersonalRechnung.Localization;
using Gridify;
using PersonalRechnung.Core.Models;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung;

/// <summary>
/// Gemeinsame Listenansicht für Rechnungen mit Paging, Sortierung und Rechtsklick-Menü.
/// </summary>
public partial class RechnungBaseView : UserControl
{
    public RechnungBaseView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Doppelklick öffnet die Rechnung, analog zum Anzeigen-Befehl aus dem Kontextmenü.
        if (sender is DataGrid dataGrid
            && dataGrid.SelectedItem is Rechnung rechnung
            && dataGrid.DataContext is RechnungBaseViewModel vm)
        {
            vm.RechnungAnzeigenCommand.Execute(rechnung);
        }
    }

    private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        // Die Sortierung wird an das ViewModel weitergegeben; Spalten, die das ViewModel
        // nicht als sortierbar kennt, werden ignoriert.
        if (sender is not DataGrid { DataContext: RechnungBaseViewModel vm })
        {
            return;
        }

        var sortierspalte = e.Column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(sortierspalte) || !vm.IstSortierbar(sortierspalte))
        {
            return;
        }

        // Marking the event handled stops the grid's own sorting, which would reorder only the
        // rows of the current page. The view model sorts the whole list instead.
        e.Handled = true;
        vm.SortiereNach(sortierspalte);
    }
}
