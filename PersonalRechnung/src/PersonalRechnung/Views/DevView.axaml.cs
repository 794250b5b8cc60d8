#pragma warning disable 1591
#nullable enable

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views
{
    /// <summary>
    /// Entwicklerwerkzeuge: Edition umschalten und Demo-Daten
    /// (voll oder teilweise) einspielen. Alle Texte sind fest im Layout
    /// hinterlegt, nicht in den Sprachdateien.
    /// </summary>
    public partial class DevView : UserControl
    {
        public DevView()
        {
            // Builds the control tree from the matching layout file; named controls exist only
            // after this call.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
