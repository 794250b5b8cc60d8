using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.About;

public class AboutDatenschutzView : UserControl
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
