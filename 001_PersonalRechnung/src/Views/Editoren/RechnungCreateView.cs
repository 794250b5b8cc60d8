using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.Editoren;

public partial class RechnungCreateView : UserControl
{
    public RechnungCreateView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
