using Avalonia.Controls;

namespace PersonalRechnung.Views;

/// <summary>
/// Hauptfenster; App setzt die MainView als Inhalt.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run first so the controls declared in XAML exist.
        InitializeComponent();
    }
}
