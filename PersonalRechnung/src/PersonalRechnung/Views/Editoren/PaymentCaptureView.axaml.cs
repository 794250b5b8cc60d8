/*
 * Avalonia user control whose constructor builds its content by loading the associated XAML markup
 * into itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.Editoren;

public partial class PaymentCaptureView : UserControl
{
    public PaymentCaptureView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
