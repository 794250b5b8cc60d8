/*
 * Avalonia user control whose constructor builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace PersonalRechnung;

public partial class InvoiceDisplayView : UserControl
{
    public InvoiceDisplayView()
    {
        InitializeComponent();
    }
}
