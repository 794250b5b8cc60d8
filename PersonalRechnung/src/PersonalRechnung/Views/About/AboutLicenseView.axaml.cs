using Avalonia.Controls;

namespace PersonalRechnung.Views.About;

/// <summary>
/// Reiter „Lizenz &amp; Version“ der About-Seite: Edition, Lizenzstatus, Freischalten und Entfernen.
/// </summary>
public partial class AboutLicenseView : UserControl
{
    public AboutLicenseView()
    {
        // Must run first so the controls declared in XAML exist.
        InitializeComponent();
    }
}
