/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views.About;

public partial class AboutDrittanbieterView : UserControl
{
    public AboutDrittanbieterView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
