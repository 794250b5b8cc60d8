/*
 * Code-behind for a user control whose layout is loaded from its matching XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung
{
    public partial class AddressDisplayView : UserControl
    {
        public AddressDisplayView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
