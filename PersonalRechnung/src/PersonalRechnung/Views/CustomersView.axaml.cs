/*
 * Code-behind for the customers view; it only loads its markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
    }
}
