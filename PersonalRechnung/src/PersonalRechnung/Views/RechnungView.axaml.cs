/*
 * Avalonia user control whose constructor loads its XAML markup through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung
{
    public partial class RechnungView : UserControl
    {
        public RechnungView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
