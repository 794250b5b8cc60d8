using Avalonia.Controls;

namespace PersonalRechnung;

/// <summary>
/// Account (Konto) edit screen.
/// </summary>
public partial class KontoEditView : UserControl
{
    public KontoEditView()
    {
        // Loads the paired XAML; named controls stay null until this runs.
        InitializeComponent();
    }
}
