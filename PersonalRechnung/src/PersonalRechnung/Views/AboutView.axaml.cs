/*
 * Avalonia user control code-behind whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
