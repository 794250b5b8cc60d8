/*
 * Avalonia user control whose constructor just builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
