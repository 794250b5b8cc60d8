/*
 * Asks the user, in a modal window owned by the desktop main window, whether pending changes
 * should be saved, discarded or the action cancelled, and returns that choice. Each button
 * completes one shared TaskCompletionSource and then closes the window. The Closed handler also
 * tries to complete it with null, which only takes effect when no button was pressed. The method
 * awaits the dialog first and the source second, so the result is read once the window is gone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services;

/// <summary>
/// Dirty-Guard-Dialog mit den drei Wahlen Speichern / Verwerfen / Abbrechen,
/// programmatisch aufgebaut und modal zum Hauptfenster angezeigt.
/// </summary>
public static class DirtyDialog
{
    /// <summary>
    /// Fragt den Anwender und liefert die Wahl — <c>null</c>, wenn kein Hauptfenster
    /// existiert oder der Dialog ohne Wahl geschlossen wird.
    /// </summary>
    public static async Task<DirtyWahl?> AskAsync(string kontextTitel)
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var fenster = lifetime?.MainWindow;
        // Without a classic desktop lifetime or a main window there is no owner, so no dialog is
        // shown and null is returned.
        if (fenster is null) return null;

        // Only the first TrySetResult counts; every later call returns false and changes nothing.
        var result = new TaskCompletionSource<DirtyWahl?>();
        var text = string.IsNullOrWhiteSpace(kontextTitel)
            ? AppText.Get("Dirty_Guard_TextOhneKontext")
            : AppText.Format("Dirty_Guard_Text", kontextTitel);

        var abbrechen = new Button { Content = AppText.Get("Dirty_Guard_Abbrechen"), MinWidth = 110 };
        var verwerfen = new Button { Content = AppText.Get("Dirty_Guard_Discard"), MinWidth = 110 };
        var speichern = new Button { Content = AppText.Get("Dirty_Guard_Save"), MinWidth = 120 };

        // The null! placeholder lets Beenden capture the variable before the window exists; a
        // click can only happen after the assignment below.
        Window dialog = null!;
        abbrechen.Click += (_, _) => Beenden(DirtyWahl.Abbrechen);
        verwerfen.Click += (_, _) => Beenden(DirtyWahl.Verwerfen);
        speichern.Click += (_, _) => Beenden(DirtyWahl.Speichern);

        void Beenden(DirtyWahl wahl)
        {
            // The result is set before Close, because Close raises Closed, whose
            // TrySetResult(null) then fails. For example, Verwerfen yields Verwerfen, not null.
            result.TrySetResult(wahl);
            dialog.Close();
        }

        dialog = new Window
        {
            Width = 560,
            Height = 220,
            CanResize = false,
            Title = AppText.Get("Dirty_Guard_Title"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20, 18, 20, 16),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { abbrechen, verwerfen, speichern },
                    },
                },
            },
        };
        // Closing by any other way, such as the title bar, leaves the source empty here, so the
        // choice becomes null.
        dialog.Closed += (_, _) => result.TrySetResult(null);

        await dialog.ShowDialog(fenster);
        return await result.Task;
    }
}
