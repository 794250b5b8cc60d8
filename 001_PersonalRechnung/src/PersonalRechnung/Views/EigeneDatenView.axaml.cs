using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

/// <summary>
/// Code-behind for <see cref="EigeneDatenView"/>.
/// </summary>
public partial class EigeneDatenView : UserControl
{
    public EigeneDatenView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
