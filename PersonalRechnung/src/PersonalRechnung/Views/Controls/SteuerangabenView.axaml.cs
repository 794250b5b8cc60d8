/*
 * Code-behind for a user control whose constructor builds its markup-defined content.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class SteuerangabenView : UserControl
{
    public SteuerangabenView()
    {
        InitializeComponent();
    }
}
