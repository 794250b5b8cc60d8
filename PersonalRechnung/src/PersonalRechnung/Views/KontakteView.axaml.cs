/*
 * Code-behind for a user control whose layout is defined in XAML.
 */
using Avalonia.Controls;

namespace PersonalRechnung;
public partial class KontakteView : UserControl
{
    public KontakteView()
    {
        // Builds the control tree from that markup at construction.
        InitializeComponent(true);
    }
}
