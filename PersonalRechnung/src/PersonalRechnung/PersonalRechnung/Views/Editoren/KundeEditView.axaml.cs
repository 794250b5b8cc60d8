/*
 * Avalonia user control that builds its content from XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views.Editoren
{
    public partial class KundeEditView : UserControl
    {
        public KundeEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the XAML associated with this control type into this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
