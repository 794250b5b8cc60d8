/*
 * Avalonia user control code-behind whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class ZahlungszuordnungShowView : UserControl
{
    public ZahlungszuordnungShowView()
    {
        InitializeComponent();
    }
}
