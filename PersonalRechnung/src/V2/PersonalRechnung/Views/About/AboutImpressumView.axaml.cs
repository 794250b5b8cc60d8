/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views.About;

public partial class AboutImpressumView : UserControl
{
    /// <summary>
    /// Passing true makes the generated initializer load that XAML.
    /// </summary>
    public AboutImpressumView() { InitializeComponent(true); }
}
