using Avalonia.Controls;

namespace PersonalRechnung.Views;

/// <summary>
/// Vorlagen-Bibliothek: Auswahl je Dokumenttyp, Import mit Prüfung, Ordner.
/// </summary>
public partial class VorlagenView : UserControl
{
    public VorlagenView()
    {
        // The layout comes entirely from the XAML.
        InitializeComponent();
    }
}
