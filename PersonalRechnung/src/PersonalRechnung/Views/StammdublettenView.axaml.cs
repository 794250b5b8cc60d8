using Avalonia.Controls;

namespace PersonalRechnung.Views;

/// <summary>
/// Dialog zum Pruefen und Bereinigen doppelter Kunden und Artikel.
/// </summary>
public partial class StammdublettenView : UserControl
{
    public StammdublettenView()
    {
        // Loads the AXAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
