/*
 * Avalonia user control whose layout comes entirely from XAML.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class ArtikelEditView : UserControl
{
    public ArtikelEditView()
    {
        // Builds the controls from the paired XAML markup.
        InitializeComponent();
    }
}
