/*
 * Hosts navigation buttons that are defined in markup. The code-behind only loads that markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class NavigationButtonsView : UserControl
{
    public NavigationButtonsView()
    {
        InitializeComponent();
    }
}
