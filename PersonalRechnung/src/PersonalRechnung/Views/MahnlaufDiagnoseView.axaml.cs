/*
 * Constructs a user control whose content is loaded from its XAML markup during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views
{
    /// <summary>
    /// Code-behind for the Mahnlauf diagnostics view.
    /// </summary>
    public partial class MahnlaufDiagnoseView : UserControl
    {
        public MahnlaufDiagnoseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the markup's controls onto this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
