/*
 * Avalonia user control whose constructor loads its visual layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

public sealed partial class MahnwesenView : UserControl
{
    public MahnwesenView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
