/*
 * Avalonia user control code-behind whose constructor loads its paired XAML markup through
 * AvaloniaXamlLoader at creation.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.About;

public partial class AboutAgbView : UserControl
{
    public AboutAgbView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
