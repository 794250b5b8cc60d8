/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

/// <summary>
/// Wiederverwendbares Adress-Editier-Control.
/// </summary>
public partial class AdressenView : UserControl
{
    public AdressenView()
    {
        // Without this call the control stays empty.
        InitializeComponent();
    }
}
