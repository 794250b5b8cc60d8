using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using PersonalRechnung.Data;
using PersonalRechnung.Services;
using PersonalRechnung.Views;

namespace PersonalRechnung.Tests;

/// <summary>Programmstart über App.OnFrameworkInitializationCompleted auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class StartTests : IDisposable
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-start-" + Guid.NewGuid().ToString("N"));
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    /// <summary>
    /// The UI culture is restored in Dispose, together with the default thread culture, after the
    /// language switch.
    /// </summary>
    private readonly CultureInfo _kulturVorher = CultureInfo.CurrentUICulture;

    public StartTests() => Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = _kulturVorher;
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_ordner, recursive: true); } catch (IOException) { } // Hintergrunddienste schreiben evtl. noch
    }

    /// <summary>Startet wie der Desktop-Start: Splash, Lizenz, Datenbank, Vorlagen, dann das Hauptfenster.</summary>
    private static List<string?> StarteUndLiesMenue()
    {
        // OnExplicitShutdown keeps closing the splash window from ending the lifetime before the
        // main window appears.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Die Sitzungs-App (TestAppBuilder) liefert Themes und Ressourcen; der Start läuft über eine eigene App mit Desktop-Lebenszyklus.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        // The headless test has no running message loop. RunJobs processes the start's dispatcher
        // posts, and the loop gives up after 5 minutes.
        var bis = DateTime.UtcNow.AddMinutes(5);
        while (lifetime.MainWindow is not MainWindow && DateTime.UtcNow < bis)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }

        var fenster = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.IsType<MainView>(fenster.Content);
        // One more flush so the menu texts are bound before they are read.
        Dispatcher.UIThread.RunJobs();
        var texte = fenster.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        return texte;
    }

    [AvaloniaFact]
    public async Task Start_zeigt_Pro_Menue_und_legt_Demodaten_an_Englisch_nach_Sprachwechsel()
    {
        var deutsch = StarteUndLiesMenue();
        Assert.Contains("Mahnwesen", deutsch);
        Assert.Contains("Mahnlauf-Diagnose", deutsch);
        Assert.Contains("Auswertungen", deutsch);
        Assert.Contains("Konten", deutsch);

        // The database file in the fresh folder shows that the start honoured the data-folder
        // variable.
        Assert.True(File.Exists(Path.Combine(_ordner, "PersonalRechnung.db")));
        using (var db = new RechnungDbContextFactory().CreateDbContext())
        {
            Assert.True(db.Kunden.Any());
            Assert.True(db.Rechnungen.Any());
        }

        var speicher = new EigeneDatenStorageService();
        var daten = await speicher.LoadAsync();
        // Stored language for the second start, which must then show the English menu.
        daten.UiSprache = "en";
        await speicher.SaveAsync(daten);

        var englisch = StarteUndLiesMenue();
        Assert.Contains("Dunning", englisch);
        Assert.Contains("Reports", englisch);
        Assert.DoesNotContain("Mahnwesen", englisch);
    }
}
