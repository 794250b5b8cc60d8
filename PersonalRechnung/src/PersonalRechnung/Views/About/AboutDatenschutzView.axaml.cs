/*
 * Avalonia user control whose constructor loads its XAML layout through AvaloniaXamlLoader, so its
 * visible content is defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.About;

public partial class AboutDatenschutzView : UserControl
{
    public AboutDatenschutzView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
