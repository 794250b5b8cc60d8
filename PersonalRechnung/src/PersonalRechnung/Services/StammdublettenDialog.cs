/*
 * Opens a modal window over the desktop main window where the user reviews and applies the
 * master-data duplicate cleanup, and reports whether it finished. The view model is built from the
 * given service, and its plan is loaded before the window is shown. The view model's
 * CloseRequested event captures its completion flag and then closes the window. The result is read
 * only after ShowDialog returns.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;
using PersonalRechnung.Views;

namespace PersonalRechnung.Services;

/// <summary>Hz.2c — Modaler Dialog zur Stammdaten-Dubletten-Bereinigung (bt.dubletten.auto).</summary>
public static class StammdublettenDialog
{
    public static async Task<bool> ShowAsync(StammdublettenService service)
    {
        // Without a service, no window opens and the caller gets false.
        if (service is null)
        {
            return false;
        }

        // A modal dialog needs an owner, so outside a classic desktop lifetime with a main window
        // the method does nothing and returns false.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is not { } owner)
        {
            return false;
        }

        var viewModel = new StammdublettenViewModel(service);
        // The plan is loaded before the view exists, so the window opens already filled.
        await viewModel.LadePlanAsync();

        var view = new StammdublettenView { DataContext = viewModel };
        var dialog = new Window
        {
            Title = AppText.Get("Stammdubletten_Title"),
            Width = 760,
            Height = 640,
            MinWidth = 620,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                Content = view,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            }
        };

        // Stays false if the window is closed by any route that does not raise CloseRequested.
        var bereinigt = false;
        viewModel.CloseRequested += () =>
        {
            // The flag is read before Close, while the view model still holds the final state.
            bereinigt = viewModel.IstAbgeschlossen;
            dialog.Close();
        };

        await dialog.ShowDialog(owner);
        return bereinigt;
    }
}
