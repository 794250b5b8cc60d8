/*
 * Code-behind for a user control that loads its Avalonia XAML layout onto itself when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
#pragma warning disable CS0105
using Avalonia.Data;
using Avalonia.Media;
#pragma warning restore CS0105

namespace PersonalRechnung
{
    
    public partial class PaymentCaptureHeaderControl : UserControl
    {
        public PaymentCaptureHeaderControl()
        {
            // Without this call the control would show none of the content defined in its markup.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
