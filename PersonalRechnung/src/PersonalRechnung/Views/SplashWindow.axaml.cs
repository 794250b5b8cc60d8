/*
 * Startup window that shows the configured brand name if one is set, becomes fully opaque shortly
 * after opening, and lets any thread update its status line.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PersonalRechnung.Views;

/// <summary>
/// Kleines, randloses Startfenster im Erscheinungsbild der Applikation.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent(true);

        var brand = Services.Branding.BrandName;
        if (!string.IsNullOrWhiteSpace(brand) && AppNameText is not null)
        {
            AppNameText.Text = brand;
        }

        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        await System.Threading.Tasks.Task.Delay(80);
        Opacity = 1;
    }

    /// <summary>
    /// Setzt den Statustext thread-sicher.
    /// </summary>
    public void SetStatus(string text)
    {
        if (StatusText is null)
        {
            return;
        }

        // Post queues the update at Background priority and returns at once, so callers never wait
        // for the UI thread.
        Dispatcher.UIThread.Post(
            () => StatusText.Text = text,
            DispatcherPriority.Background);
    }
}
