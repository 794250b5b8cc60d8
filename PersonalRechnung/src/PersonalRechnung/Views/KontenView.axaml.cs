/*
 * Avalonia user control whose constructor builds its content by loading the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung {
    public partial class KontenView : UserControl {
        public KontenView() => InitializeComponent();
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
