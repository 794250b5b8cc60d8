/*
 * Code-behind for an Avalonia user control; construction only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

public partial class StammdatenUebernahmeView : UserControl
{
    public StammdatenUebernahmeView()
    {
        InitializeComponent();
    }
}
