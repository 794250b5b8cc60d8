/*
 * Constructs a pager user control, which here only initialises its markup-defined components.
 */
using Avalonia;
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class PagerControl : UserControl
{
    public PagerControl()
    {
        InitializeComponent();
    }
}
