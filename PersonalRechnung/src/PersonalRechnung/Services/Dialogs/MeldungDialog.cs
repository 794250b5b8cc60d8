using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PersonalRechnung.Localization;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

/// <summary>
/// Einheitliches, dezentes Meldungs- und Bestätigungsfenster
/// (alle Texte ausschließlich über <see cref="AppText"/> lokalisiert).
/// </summary>
/// <remarks>Bewusst keine <c>MessageBox</c>-Bibliothek: das Fenster wird direkt mit Avalonia-Steuerelementen aufgebaut.</remarks>
public static class MeldungDialog
{
    /// <summary>
    /// Fragt eine Bestätigung (Ja/Nein); liefert nur bei ausdrücklichem Ja <c>true</c>.
    /// </summary>
    public static async Task<bool> BestaetigenAsync(string titel, string text,
        string? jaText = null, string? neinText = null)
    {
        // Without a desktop main window no dialog is shown, and the answer counts as No.
        if (!Hauptfenster(out var besitzer))
        {
            return false;
        }

        // Continuations run asynchronously, so the awaiting caller never resumes inline inside the
        // button's Click or the Closed handler.
        var antwort = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var jaKnopf = new Button { Content = jaText ?? AppText.Get("Dialog_Ja"), MinWidth = 120 };
        var neinKnopf = new Button { Content = neinText ?? AppText.Get("Dialog_Abbrechen"), MinWidth = 120 };
        var dialog = BaueFenster(titel, text, new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { neinKnopf, jaKnopf }
        });
        // Schließen per X zählt als Nein.
        dialog.Closed += (_, _) => antwort.TrySetResult(false);
        neinKnopf.Click += (_, _) => dialog.Close();
        jaKnopf.Click += (_, _) =>
        {
            // The result must be set before Close: Close raises Closed, whose handler sets false,
            // and only the first TrySetResult takes effect.
            antwort.TrySetResult(true);
            dialog.Close();
        };

        // ShowDialog completes only after the window has closed, and by then Closed has always set
        // a result, so the next await never blocks.
        await dialog.ShowDialog(besitzer).ConfigureAwait(true);
        return await antwort.Task.ConfigureAwait(true);
    }

    /// <summary>Zeigt eine Meldung; optional mit Knopf zum Öffnen einer Datei.</summary>
    public static async Task ZeigeAsync(string titel, string text, string? zuOeffnendeDatei = null)
    {
        if (!Hauptfenster(out var besitzer))
        {
            return;
        }

        var okKnopf = new Button { Content = AppText.Get("Dialog_Ok"), MinWidth = 110 };
        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        if (!string.IsNullOrWhiteSpace(zuOeffnendeDatei))
        {
            var oeffnen = new Button { Content = AppText.Get("Dialog_DateiOeffnen"), MinWidth = 140 };
            // The dialog stays open after this click; only OK closes it.
            oeffnen.Click += (_, _) => OeffneDatei(zuOeffnendeDatei);
            knoepfe.Children.Add(oeffnen);
        }
        knoepfe.Children.Add(okKnopf);

        var dialog = BaueFenster(titel, text, knoepfe);
        okKnopf.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(besitzer).ConfigureAwait(true);
    }

    /// <summary>Baut das einheitliche Fenster: Nachricht plus Knöpfe.</summary>
    private static Window BaueFenster(string titel, string text, Control knoepfe) => new()
    {
        Width = 560, SizeToContent = SizeToContent.Height, CanResize = false,
        Title = titel, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Content = new StackPanel
        {
            Margin = new Thickness(20, 18, 20, 16), Spacing = 16,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                knoepfe
            }
        }
    };

    /// <summary>Liefert das Hauptfenster als Bezug für den modalen Dialog.</summary>
    private static bool Hauptfenster(out Window besitzer)
    {
        // Placeholder to satisfy the out parameter; callers use it only when true is returned.
        besitzer = null!;
        if (Avalonia.Application.Current?.ApplicationLifetime is not
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is null)
        {
            return false;
        }

        besitzer = desktop.MainWindow;
        return true;
    }

    /// <summary>Öffnet eine Datei mit der Standard-Anwendung des Systems.</summary>
    private static void OeffneDatei(string pfad)
    {
        try
        {
            // UseShellExecute lets the system pick the default application for the file instead of
            // starting the path as a program.
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        catch
        {
            // Ein fehlender Standard-Viewer ist unkritisch.
        }
    }
}
