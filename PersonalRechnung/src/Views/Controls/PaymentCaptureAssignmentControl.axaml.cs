/*
 * Constructs a payment-capture assignment user control by loading its Avalonia markup when
 * created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung;

public partial class PaymentCaptureAssignmentControl : UserControl
{
    public PaymentCaptureAssignmentControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fills this instance from its XAML, so the constructor must call it before any child is used.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
