/*
 * Shows the master-data transfer dialog modally over the desktop main window and reports whether
 * the transfer completed. The view model loads its plan first, and no window opens if it has no
 * content. When the view model raises CloseRequested, its IstAbgeschlossen value becomes the
 * result and the window closes. A window closed any other way returns false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;
using PersonalRechnung.Views;

namespace PersonalRechnung.Services;

/// <summary>
/// Zeigt den Stammdaten-Übergabe-Dialog modal und führt die Übergabe bei Übernehmen aus.
/// Gibt true zurück, wenn übernommen wurde.
/// </summary>
public static class StammdatenUebernahmeDialog
{
    public static async Task<bool> ShowAsync(
        StammdatenUebernahmeService service,
        string editionName)
    {
        if (service == null)
            return false;
        // Without a classic desktop lifetime there is no main window to own the dialog, so nothing
        // is shown and the result is false.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner == null)
            return false;

        var viewModel = new StammdatenUebernahmeViewModel(service, editionName);
        await viewModel.LadePlanAsync();
        // Ohne vorhandene Stammdaten gibt es keine Übergabe — keinen leeren Dialog zeigen.
        if (!viewModel.HatInhalt)
        {
            return false;
        }
        var view = new StammdatenUebernahmeView { DataContext = viewModel };

        var dialog = new Window
        {
            Width = 760,
            Height = 660,
            MinWidth = 640,
            MinHeight = 500,
            Title = AppText.Get("Uebernahme_Dialog_Title"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            // Der Dialog scrollt vertikal, statt die Buttons abzuschneiden.
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = view
            }
        };

        bool übernommen = false;
        // The handler is attached before ShowDialog is awaited, so the flag reflects the view
        // model's state at the moment the window closes.
        viewModel.CloseRequested += () =>
        {
            übernommen = viewModel.IstAbgeschlossen;
            dialog.Close();
        };

        await dialog.ShowDialog(owner);
        return übernommen;
    }
}
