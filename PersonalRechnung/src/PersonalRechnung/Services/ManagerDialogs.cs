/*
 * Opens modal Avalonia windows for a Kunde's contacts, owned by the desktop main window. Both
 * methods return early, with null or false, when the app has no classic desktop lifetime or no
 * main window. The manager dialog closes when its view model raises CloseRequested and hands back
 * that view model afterwards. The editor dialog closes through callbacks and reports whether the
 * form saved.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.ApplicationLifetimes;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;
using PersonalRechnung.Views.Editoren;

namespace PersonalRechnung.Services;

public static class KontaktManagerDialog
{
    public static async Task<KontakteManagerViewModel?> ShowAsync(
        IKundenService kundenService,
        Kunde kunde,
        bool neuerKundeKontext)
    {
        // One pattern checks both the lifetime type and a non-null MainWindow, binding it as
        // owner; null then means no dialog was shown.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            return null;

        var manager = new KontakteManagerViewModel(kundenService, kunde, neuerKundeKontext);

        var view = new KontakteManagerView
        {
            DataContext = manager
        };

        var dialog = new Window
        {
            Width = 720,
            Height = 700,
            MinWidth = 640,
            MinHeight = 560,
            Title = AppText.Format("Kontakte_Manager_Title", kunde.Name),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = view
            }
        };

        // The handler must be attached before ShowDialog, because that call only completes once
        // the window has closed.
        manager.CloseRequested += () => dialog.Close();
        await dialog.ShowDialog(owner);

        // The view model is returned after closing, so the caller reads its final state.
        return manager;
    }

    public static async Task<bool> ShowBearbeitenAsync(
        IKundenService kundenService,
        Kunde kunde,
        Kontakt kontakt)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            return false;

        // The variable is declared first so both callbacks can capture it before the Window
        // exists. They read it at call time, and the ?. covers any call made before assignment.
        Window? dialog = null;

        var form = new KontaktEditorViewModel(
            kundenService,
            kunde,
            () => dialog?.Close(),
            () => dialog?.Close(),
            kontakt);

        dialog = new Window
        {
            Width = 720,
            Height = 560,
            MinWidth = 640,
            MinHeight = 460,
            Title = form.Title,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new KontaktEditorView { DataContext = form }
            }
        };

        await dialog.ShowDialog(owner);
        // The result is read from the form after the modal closes, so it reflects whatever
        // Gespeichert holds at that point.
        return form.Gespeichert;
    }
}
