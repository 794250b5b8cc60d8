/*
 * Shows a modal dialog that asks a question about the named customer and returns the chosen
 * KundenAnsprechpartnerWahl. It returns null when no desktop main window exists or when the window
 * is closed without a button. The window and its three buttons are built in code. Each click
 * handler calls the local Finish, which completes a TaskCompletionSource and then closes the
 * window. The Closed handler also tries to complete it with null, so the first value set wins.
 */
using Avalonia.Layout;
using PersonalRechnung.Localization;
using MediaTextWrapping = Avalonia.Media.TextWrapping;

namespace PersonalRechnung.Services;

public static class KundenFlowDialog
{
    public static async Task<KundenAnsprechpartnerWahl?> AskAnsprechpartnerAsync(string kundenName)
    {
        // Without a classic desktop lifetime and a main window, nothing is shown, and callers get
        // the same null as when the user cancels.
        if (Avalonia.Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime || lifetime.MainWindow is null)
        {
            return null;
        }

        var owner = lifetime.MainWindow;
        var result = new TaskCompletionSource<KundenAnsprechpartnerWahl?>();

        var btnJa = new Avalonia.Controls.Button { Content = AppText.Get("Kunde_Flow_Ja"), MinWidth = 100 };
        var btnNein = new Avalonia.Controls.Button { Content = AppText.Get("Kunde_Flow_Nein"), MinWidth = 100 };
        var btnNeu = new Avalonia.Controls.Button { Content = AppText.Get("Kunde_Flow_NeuerKunde"), MinWidth = 140 };

        Avalonia.Controls.Window dialog = new()
        {
            Width = 560,
            Height = 230,
            CanResize = false,
            Title = AppText.Get("Kunde_Flow_DialogTitle"),
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = new Avalonia.Controls.StackPanel
            {
                Margin = new Avalonia.Thickness(20, 18, 20, 16),
                Spacing = 14,
                Children =
                {
                    new Avalonia.Controls.TextBlock
                    {
                        Text = AppText.Format("Kunde_Flow_Question", kundenName),
                        TextWrapping = MediaTextWrapping.Wrap,
                        FontSize = 14
                    },
                    new Avalonia.Controls.StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            btnNeu,
                            btnNein,
                            btnJa
                        }
                    }
                }
            }
        };

        btnJa.Click += (_, _) => Finish(KundenAnsprechpartnerWahl.Ja);
        btnNein.Click += (_, _) => Finish(KundenAnsprechpartnerWahl.Nein);
        btnNeu.Click += (_, _) => Finish(KundenAnsprechpartnerWahl.NeuerKunde);

        // This covers closing via the title bar. After a button click the result is already set,
        // so this TrySetResult(null) changes nothing.
        dialog.Closed += (_, _) => result.TrySetResult(null);

        await dialog.ShowDialog(owner);
        // ShowDialog only returns after Closed has run, so result.Task is already complete here.
        return await result.Task;

        void Finish(KundenAnsprechpartnerWahl wahl)
        {
            // The result must be set before Close, because Close raises Closed, which would
            // otherwise store null first.
            result.TrySetResult(wahl);
            dialog.Close();
        }
    }
}
