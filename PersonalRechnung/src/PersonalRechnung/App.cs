/*
 * Boots the Avalonia application. On desktop it shows a splash window, then on the UI dispatcher
 * builds the dependency-injection container, applies the saved UI language, checks licensing,
 * prepares the database off the UI thread, seeds document templates and finally swaps in the main
 * window. Once the main window is up it starts a database warm-up, two background loops (invoice
 * status cleanup every five minutes, dunning run every twelve hours) and an update check, then
 * shows any database upgrade error collected earlier. Each loop guards its body with its own
 * one-slot semaphore and is stopped through its cancellation token when the lifetime exits. The
 * single-view path only builds services, applies the language and sets the main view.
 */
using System.Diagnostics.Metrics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;
using PersonalRechnung.ViewModels;
using PersonalRechnung.ViewModels.Editoren;
using PersonalRechnung.Views;

namespace PersonalRechnung;

public class App : Application
{
    /// <summary>
    /// Last fallback for the license key, used only when neither the environment variable nor any
    /// config file yields one.
    /// </summary>
    private const string SyncfusionLicenseLiteral = "";

    /// <summary>
    /// Searched in this order in the application base directory; the first file that yields a key
    /// wins.
    /// </summary>
    private static readonly string[] SyncfusionLicenseConfigFiles =
    {
        "syncfusion-license.key",
        "syncfusion-license.txt",
        "syncfusion-license.config"
    };

    /// <summary>
    /// Process-wide meter shared by the four dunning counters; being static, every App instance
    /// reports into the same instruments.
    /// </summary>
    private static readonly Meter _telemetryMeter = new("PersonalRechnung.Mahnwesen", "1.0.0");
    /// <summary>
    /// Incremented once per dunning run that gets past the service-provider check, including runs
    /// later skipped because of the edition, so it can exceed success plus failure.
    /// </summary>
    private static readonly Counter<long> _mahnlaufRunCounter = _telemetryMeter.CreateCounter<long>("mahnlauf_runs_total");
    private static readonly Counter<long> _mahnlaufSuccessCounter = _telemetryMeter.CreateCounter<long>("mahnlauf_success_total");
    private static readonly Counter<long> _mahnlaufFailureCounter = _telemetryMeter.CreateCounter<long>("mahnlauf_failures_total");
    /// <summary>
    /// Adds the number of dunning notices each successful run created, e.g. a run returning 3
    /// notices adds 3.
    /// </summary>
    private static readonly Counter<long> _mahnlaufCreatedCounter = _telemetryMeter.CreateCounter<long>("mahnlauf_created_mahnungen_total");

    /// <summary>
    /// Lower bound for how long the splash stays visible, measured from _startupStartedAt; fast
    /// starts are padded, slow ones are not.
    /// </summary>
    private static readonly TimeSpan SplashMinDisplayTime = TimeSpan.FromMilliseconds(1400);

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Absturzbericht.InstalliereOberflaeche();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IControlledApplicationLifetime controlled)
        {
            // Stops both background loops when the app exits; each Stop method returns early if
            // its loop was never started, so this also holds on the single-view path.
            controlled.Exit += (_, _) =>
            {
                StopStatusCleanupWorker();
                StopMahnlaufWorker();
            };
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Timestamp used later to pad the splash up to SplashMinDisplayTime.
            _startupStartedAt = DateTime.Now;
            _splash = new SplashWindow();
            // The splash is the main window until CompleteDesktopApplicationStartAsync replaces it
            // with the real one.
            desktop.MainWindow = _splash;

            // Posting the startup work lets this method return so the framework can show the
            // splash first; the work then runs on the UI thread with awaits in between, the
            // database step on the thread pool.
            Dispatcher.UIThread.Post(
                async () => await CompleteDesktopApplicationStartAsync(desktop),
                DispatcherPriority.Background);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            // No splash, licensing, database preparation, template seeding or background workers
            // on this path; only the container, the language and the view.
            _serviceProvider = ConfigureServices();
            UebernehmeGespeicherteSprache();

            var mainView = _serviceProvider.GetRequiredService<MainView>();
            var viewModel = _serviceProvider.GetRequiredService<MainViewModel>();
            mainView.DataContext = viewModel;

            singleView.MainView = mainView;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Built once per start path; every helper below returns early while it is still null.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    private SplashWindow? _splash;
    private DateTime _startupStartedAt;
    private CancellationTokenSource? _statusCleanupCts;
    private CancellationTokenSource? _mahnlaufCts;
    private Task? _statusCleanupTask;
    private Task? _mahnlaufTask;
    /// <summary>
    /// Written by dbInit, which runs on the thread pool, and read on the UI thread after the main
    /// window appears; null or whitespace means nothing to report.
    /// </summary>
    private string? _dbUpgradeFehler;

    /// <summary>
    /// One-slot gates: a cleanup or dunning run that finds its gate taken is skipped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _statusCleanupGate = new(1, 1);
    private readonly SemaphoreSlim _mahnlaufGate = new(1, 1);
    /// <summary>
    /// Own instance outside the container, used only by WarmUpDatabaseAsync to read the warm-up
    /// switch.
    /// </summary>
    private readonly Services.IDatabaseProviderSettingsService _databaseProviderSettingsService = new Services.DatabaseProviderSettingsService();

    /// <summary>
    /// Steps run in a fixed order: container and language first, because every later step resolves
    /// services; licensing before the database; templates after the database; the main window only
    /// once all three are done. Any exception aborts the remaining steps, is traced and closes the
    /// splash; if it happens before the main window is shown, none is shown.
    /// </summary>
    private async Task CompleteDesktopApplicationStartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            _serviceProvider = ConfigureServices();
            UebernehmeGespeicherteSprache();

            DisableAvaloniaDataAnnotationValidation();

            _splash?.SetStatus("Lizenz wird geprüft …");
            await InitializeLicensingAsync();

            _splash?.SetStatus("Datenbank wird vorbereitet …");
            // Runs database preparation on the thread pool so the splash keeps rendering its
            // status text.
            await Task.Run(dbInit);

            _splash?.SetStatus("Vorlagen werden vorbereitet …");
            await SeedEmbeddedTemplatesAsync();

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            var mainView = _serviceProvider.GetRequiredService<MainView>();
            var viewModel = _serviceProvider.GetRequiredService<MainViewModel>();
            mainView.DataContext = viewModel;
            // Resolving MainWindow, MainView and MainViewModel here yields the same instances
            // every time because all three are registered as singletons.
            mainWindow.Content = mainView;

            // Assigned and shown before the splash is closed, so a window stays open throughout
            // the hand-over.
            desktop.MainWindow = mainWindow;
            mainWindow.Show();

            // Not awaited: warm-up, both loops and the update check run alongside the UI.
            _ = WarmUpDatabaseAsync();
            StartStatusCleanupWorker();
            StartMahnlaufWorker();
            _ = viewModel.CheckForUpdatesInBackgroundAsync();

            // Example: if startup took 600 ms, the method waits another 800 ms to reach 1400 ms;
            // at 2000 ms it closes the splash at once.
            var angezeigt = DateTime.Now - _startupStartedAt;
            if (angezeigt < SplashMinDisplayTime)
            {
                await Task.Delay(SplashMinDisplayTime - angezeigt);
            }

            _splash?.Close();
            _splash = null;

            // Shown after the splash is gone, then cleared so the message appears only once.
            if (!string.IsNullOrWhiteSpace(_dbUpgradeFehler))
            {
                await MeldungDialog.ZeigeAsync(
                    AppText.Get("DbUpgrade_Fehler_Titel"),
                    AppText.Format("DbUpgrade_Fehler_Text", _dbUpgradeFehler),
                    null);
                _dbUpgradeFehler = null;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[Start] Anwendungsstart fehlgeschlagen: " + ex);
            // Closing may fail too; that error is ignored so the handler does not throw a second
            // time.
            try
            {
                _splash?.Close();
                _splash = null;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the saved UI language, applies it as the UI culture and then aligns the Semi theme's
    /// locale: en-US when the resulting culture name equals AppLanguages.English, de-DE for every
    /// other language. Errors are ignored so a broken setting does not stop startup.
    /// </summary>
    private void UebernehmeGespeicherteSprache()
    {
        try
        {
            if (_serviceProvider is null)
            {
                return;
            }

            var eigeneDatenStorage = _serviceProvider.GetRequiredService<EigeneDatenStorageService>();

            AppLanguages.ApplyUiCulture(eigeneDatenStorage.ReadSavedUiSprache());
            // Derived from CurrentUICulture after ApplyUiCulture, so it reflects whatever culture
            // that call actually set; the null-conditional skips this when no SemiTheme is among
            // the styles.
            Styles.OfType<Semi.Avalonia.SemiTheme>().FirstOrDefault()?.Locale = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentUICulture.Name == AppLanguages.English ? "en-US" : "de-DE");
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Order matters: the template folder is loaded first, because EmbeddedTemplateDefaults asks
    /// IVorlagenPfadService for its current folder whenever it needs the root; seeding missing
    /// defaults then precedes syncing the library's factory settings. A failure in any step skips
    /// the remaining steps without stopping startup.
    /// </summary>
    private async Task SeedEmbeddedTemplatesAsync()
    {
        if (_serviceProvider is null)
        {
            return;
        }

        try
        {
            var vorlagenPfadService = _serviceProvider.GetRequiredService<IVorlagenPfadService>();
            await vorlagenPfadService.LadeAsync();

            var defaults = _serviceProvider.GetRequiredService<EmbeddedTemplateDefaults>();
            await defaults.SeedIfMissingAsync();

            var bibliothek = _serviceProvider.GetRequiredService<IVorlagenBibliothekService>();
            await bibliothek.SynchronisiereWerkseinstellungenAsync();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Asks the license service for its status, discarding the result, and only then refreshes the
    /// feature gate; a failure in either leaves startup running.
    /// </summary>
    private async Task InitializeLicensingAsync()
    {
        if (_serviceProvider is null)
        {
            return;
        }

        try
        {
            var licenseService = _serviceProvider.GetRequiredService<ILicenseService>();

            await licenseService.GetStatusAsync();

            var gate = _serviceProvider.GetRequiredService<IFeatureGate>();

            await gate.RefreshAsync();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// A second call does nothing while a worker exists, until StopStatusCleanupWorker has cleared
    /// _statusCleanupTask.
    /// </summary>
    private void StartStatusCleanupWorker()
    {
        if (_serviceProvider is null || _statusCleanupTask is not null)
        {
            return;
        }

        _statusCleanupCts = new CancellationTokenSource();
        _statusCleanupTask = Task.Run(() => RunStatusCleanupWorkerAsync(_statusCleanupCts.Token));
    }

    /// <summary>
    /// Runs one cleanup immediately, then one every five minutes; cancelling the token makes
    /// WaitForNextTickAsync throw OperationCanceledException, which ends the loop.
    /// </summary>
    private async Task RunStatusCleanupWorkerAsync(CancellationToken ct)
    {
        await TryBereinigeRechnungsStatusAsync(ct);

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync(ct))
        {
            await TryBereinigeRechnungsStatusAsync(ct);
        }
    }

    /// <summary>
    /// Awaits one call, discards its result and logs the elapsed milliseconds under the given
    /// label; the generic T lets it wrap service calls of any result type.
    /// </summary>
    private static async Task MesseWarmUpAsync<T>(object dienst, string name, Func<Task<T>> aufruf)
    {
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        await aufruf();
        uhr.Stop();
        LadezeitProtokoll.Melde("App", "WarmUp: " + name, uhr.ElapsedMilliseconds, null);
    }

    /// <summary>
    /// Non-blocking acquire: a zero timeout returns false at once when a run holds the gate. The
    /// release sits in finally, so every path after a successful acquire, including the early
    /// return and caught exceptions, frees the gate.
    /// </summary>
    private async Task TryBereinigeRechnungsStatusAsync(CancellationToken ct)
    {
        if (!await _statusCleanupGate.WaitAsync(0, ct))
        {
            return;
        }

        var uhr = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (_serviceProvider is null)
            {
                return;
            }

            // A fresh scope per run gives the transient services and their database context a
            // lifetime that ends with this run.
            using var scope = _serviceProvider.CreateScope();
            var rechnungService = scope.ServiceProvider.GetRequiredService<IRechnungService>();
            var geaendert = await rechnungService.BereinigeRechnungsStatusAsync(ct);
            uhr.Stop();
            // Logs the duration together with how many invoices the cleanup changed.
            LadezeitProtokoll.Melde("App", "Hintergrund: Statusbereinigung", uhr.ElapsedMilliseconds, $"{geaendert} geändert");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            _statusCleanupGate.Release();
        }
    }

    /// <summary>
    /// Cancels and disposes the token source and clears both fields without awaiting the task, so a
    /// later Start call can begin a fresh loop.
    /// </summary>
    private void StopStatusCleanupWorker()
    {
        if (_statusCleanupCts is null)
        {
            return;
        }

        try
        {
            _statusCleanupCts.Cancel();
        }
        finally
        {
            _statusCleanupCts.Dispose();
            _statusCleanupCts = null;
            _statusCleanupTask = null;
        }
    }

    /// <summary>
    /// Same single-start rule as the status worker, guarded by _mahnlaufTask.
    /// </summary>
    private void StartMahnlaufWorker()
    {
        if (_serviceProvider is null || _mahnlaufTask is not null)
        {
            return;
        }

        _mahnlaufCts = new CancellationTokenSource();
        _mahnlaufTask = Task.Run(() => RunMahnlaufWorkerAsync(_mahnlaufCts.Token));
    }

    /// <summary>
    /// First dunning run happens right at start, later ones every twelve hours while the token
    /// stays uncancelled.
    /// </summary>
    private async Task RunMahnlaufWorkerAsync(CancellationToken ct)
    {
        await TryRunMahnlaufAsync(ct);

        using var timer = new PeriodicTimer(TimeSpan.FromHours(12));
        while (await timer.WaitForNextTickAsync(ct))
        {
            await TryRunMahnlaufAsync(ct);
        }
    }

    /// <summary>
    /// Records telemetry at three points: started (plus the run counter) before the work, then
    /// either success with duration and count or failure with duration and message. Cancellation
    /// while the token is cancelled counts as neither. sw and telemetry stay null if an exception
    /// comes before they are set, so the failure path uses null-conditional access.
    /// </summary>
    private async Task TryRunMahnlaufAsync(CancellationToken ct)
    {
        if (!await _mahnlaufGate.WaitAsync(0, ct))
        {
            return;
        }

        System.Diagnostics.Stopwatch? sw = null;
        MahnlaufTelemetryService? telemetry = null;
        try
        {
            if (_serviceProvider is null)
            {
                return;
            }

            telemetry = _serviceProvider.GetRequiredService<MahnlaufTelemetryService>();
            var startedAt = DateTimeOffset.Now;
            telemetry.RecordStarted(startedAt);
            _mahnlaufRunCounter.Add(1);
            sw = System.Diagnostics.Stopwatch.StartNew();

            using var scope = _serviceProvider.CreateScope();
            var featureState = scope.ServiceProvider.GetService<Services.Features.IAppFeatureStateService>();
            // The run is skipped whenever the edition differs from its enum's default value; if
            // the feature-state service is not registered, the run proceeds. A skipped run leaves
            // through finally and counts as neither success nor failure.
            if (featureState is not null && featureState.Edition != default)
            {
                System.Diagnostics.Trace.WriteLine("[Mahnlauf] übersprungen – Edition ist nicht Pro.");
                return;
            }

            var mahnService = scope.ServiceProvider.GetRequiredService<IMahnService>();
            // Passes today's local date; the Count of the returned collection is the number of
            // notices created and feeds both counters and the log.
            var erstellt = await mahnService.CreateDueMahnungenAsync(DateOnly.FromDateTime(DateTime.Today), default, ct);
            _mahnlaufSuccessCounter.Add(1);
            _mahnlaufCreatedCounter.Add(erstellt.Count);
            sw.Stop();
            telemetry.RecordSuccess(DateTimeOffset.Now, sw.ElapsedMilliseconds, erstellt.Count);
            LadezeitProtokoll.Melde("App", "Hintergrund: Mahnlauf", sw.ElapsedMilliseconds, $"{erstellt.Count} erstellt");
            System.Diagnostics.Trace.WriteLine(
                $"[Mahnlauf] success startedAt={startedAt:O} created={erstellt.Count} durationMs={sw.ElapsedMilliseconds}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Example: a failure after 250 ms records 250 ms; a failure before the stopwatch
            // started records 0.
            sw?.Stop();
            telemetry?.RecordFailure(DateTimeOffset.Now, sw?.ElapsedMilliseconds ?? 0, ex.Message);
            _mahnlaufFailureCounter.Add(1);
            System.Diagnostics.Trace.WriteLine("[Mahnlauf] failure message=\"" + ex.Message + "\"");
        }
        finally
        {
            _mahnlaufGate.Release();
        }
    }

    /// <summary>
    /// Mirror of StopStatusCleanupWorker for the dunning loop.
    /// </summary>
    private void StopMahnlaufWorker()
    {
        if (_mahnlaufCts is null)
        {
            return;
        }

        try
        {
            _mahnlaufCts.Cancel();
        }
        finally
        {
            _mahnlaufCts.Dispose();
            _mahnlaufCts = null;
            _mahnlaufTask = null;
        }
    }

    /// <summary>
    /// Loads the user's own data, upgrades the schema, backfills invoice totals and seeds demo data
    /// into an empty database. An unsuccessful upgrade is remembered but does not stop the later
    /// steps; an exception stops them and overwrites any earlier message with its own.
    /// </summary>
    private async Task dbInit()
    {
        if (_serviceProvider is null)
        {
            return;
        }

        try
        {
            var eigeneDatenStorage = _serviceProvider.GetRequiredService<EigeneDatenStorageService>();
            await eigeneDatenStorage.LoadAsync();

            var upgradeService = _serviceProvider.GetRequiredService<DatabaseUpgradeService>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var upgradeErgebnis = await upgradeService.UpgradeAsync();
            watch.Stop();
            // Logs the upgrade duration tagged with the plan kind, whatever the outcome.
            LadezeitProtokoll.Melde("App", "Start: Datenbank-Upgrade", watch.ElapsedMilliseconds, $"{upgradeErgebnis.Plan.Art}");

            if (!upgradeErgebnis.Erfolgreich)
            {
                // Der Fehlertext wird angezeigt, sobald das Hauptfenster steht.
                _dbUpgradeFehler = upgradeErgebnis.Fehler ?? "Unbekannter Fehler.";

                System.Diagnostics.Trace.WriteLine("[dbInit] Datenbank-Upgrade nicht möglich: " + upgradeErgebnis.Fehler);
            }
            else if (upgradeErgebnis.Plan.Art != DatabaseUpgradeKind.Aktuell)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[dbInit] Datenbank-Upgrade {upgradeErgebnis.Plan.Art}: " +
                    $"Tabellen+{upgradeErgebnis.Plan.Delta.FehlendeTabellen.Count}, " +
                    $"Spalten+{upgradeErgebnis.Plan.Delta.FehlendeSpalten.Count}, " +
                    $"Indizes+{upgradeErgebnis.Plan.Delta.FehlendeIndizes.Count}, " +
                    $"Sicherung: {upgradeErgebnis.Sicherung ?? "keine"}");
            }

            var demoData = _serviceProvider.GetRequiredService<IDemoDataService>();

            // Bestandsdaten mit unbesetzten Summen nachrechnen
            var rechnungService = _serviceProvider.GetRequiredService<IRechnungService>();
            // Returns how many invoices had their totals filled in; zero stays silent.
            var backfilled = await rechnungService.BackfillSummenAsync();
            if (backfilled > 0)
            {
                System.Diagnostics.Trace.WriteLine($"[dbInit] {backfilled} Rechnung(en): Summen nachberechnet.");
            }

            // Falls die Datenbank komplett leer ist (weder Kunden noch Artikel),
            // Demo-Daten anlegen.
            var istLeer = await IsDatabaseEmptyAsync();
            // Seeding happens only on the true branch, so a failed emptiness check, which reports
            // false, does not trigger demo data.
            if (istLeer)
            {
                await demoData.SeedAsync();
            }
        }
        catch (Exception ex)
        {
            _dbUpgradeFehler = ex.Message;
            System.Diagnostics.Trace.WriteLine("[dbInit] Datenbank-Vorbereitung fehlgeschlagen: " + ex);
        }
    }

    /// <summary>
    /// Returns true only when both the customer and the article tables have no rows: one customer,
    /// or no customers but one article, gives false. A missing provider or any query error also
    /// gives false.
    /// </summary>
    private async Task<bool> IsDatabaseEmptyAsync()
    {
        if (_serviceProvider is null)
        {
            return false;
        }

        try
        {
            // A context made directly from the factory and disposed at the end of the method,
            // independent of the container's transient context registration.
            using var ctx = _serviceProvider
                .GetRequiredService<RechnungDbContextFactory>()
                .CreateDbContext(Array.Empty<string>());

            var hasKunden = await ctx.Kunden.AnyAsync();
            if (hasKunden)
                return false;

            var hasArtikel = await ctx.Artikel.AnyAsync();
            return !hasArtikel;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Skipped when the saved provider settings turn warm-up off. Otherwise it opens a connection,
    /// touches the model with one Any query, runs each invoice list query once and loads the first
    /// customer page, logging timings; errors are ignored.
    /// </summary>
    private async Task WarmUpDatabaseAsync()
    {
        if (_serviceProvider is null)
        {
            return;
        }

        try
        {
            var enabled = await _databaseProviderSettingsService.LoadAsync();
            if (!enabled.WarmUpEnabled)
            {
                return;
            }

            var factory = _serviceProvider.GetRequiredService<RechnungDbContextFactory>();
            using (var ctx = factory.CreateDbContext(Array.Empty<string>()))
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Opening explicitly keeps the connection open for every query on this context
                // until it is disposed.
                await ctx.Database.OpenConnectionAsync();

                await ctx.Kunden.AsNoTracking().AnyAsync();
                LadezeitProtokoll.Melde("App", "WarmUp: Verbindung/Modell", watch.ElapsedMilliseconds);

                var rechnungService = _serviceProvider.GetRequiredService<IRechnungService>();
                var rechnungenWatch = System.Diagnostics.Stopwatch.StartNew();
                // Each list is timed on its own by MesseWarmUpAsync, and the five together by
                // rechnungenWatch.
                await MesseWarmUpAsync(rechnungService, "Entwürfe", () => rechnungService.GetInBearbeitungRechnungenAsync());
                await MesseWarmUpAsync(rechnungService, "Offene", () => rechnungService.GetOffeneRechnungenAsync());
                await MesseWarmUpAsync(rechnungService, "Überfällige", () => rechnungService.GetÜberfälligeRechnungenAsync());
                await MesseWarmUpAsync(rechnungService, "Bezahlte", () => rechnungService.GetBezahltRechnungenAsync());
                await MesseWarmUpAsync(rechnungService, "Alle (Seite)", () => rechnungService.GetPagedAsync(new QueryOptions { PageNumber = 1, PageSize = 20 }));
                rechnungenWatch.Stop();
                LadezeitProtokoll.Melde("App", "WarmUp: Rechnungslisten", rechnungenWatch.ElapsedMilliseconds);

                var kundenService = _serviceProvider.GetRequiredService<IKundenService>();
                await kundenService.GetPagedAsync(new QueryOptions { PageNumber = 1, PageSize = 20 });
                // watch was never reset, so this value is the total since the connection was
                // opened, covering the invoice lists as well as the customer page.
                LadezeitProtokoll.Melde("App", "WarmUp: Kundenliste", watch.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Static and synchronous: branding is loaded by blocking on its async loader so Branding is
    /// set before any service is created, including the PDF export factory that reads it; the
    /// component license is registered before the container is built.
    /// </summary>
    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        var brandingSettingsService = new BrandingSettingsService();
        Branding.SetCurrent(brandingSettingsService.LoadAsync().GetAwaiter().GetResult());

        TryRegisterSyncfusionLicense();

        // The window, view and view model are singletons so the startup code and any later
        // consumer share one instance.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MainView>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ThemeSettingsService>();

        services.AddSingleton<RechnungDbContextFactory>();
        services.AddSingleton<Services.IDatabaseProviderSettingsService, Services.DatabaseProviderSettingsService>();
        // The factory is a singleton; each resolution of the context itself creates a new one
        // through it.
        services.AddTransient(sp => sp.GetRequiredService<RechnungDbContextFactory>().CreateDbContext(Array.Empty<string>()));

        services.AddTransient<IKundenService, KundenDbService>();
        services.AddTransient<IArtikelService, ArtikelService>();
        services.AddTransient<IKontoService, KontoService>();
        services.AddTransient<IRechnungService, RechnungService>();
        services.AddTransient<IMahnService, MahnService>();
        services.AddTransient<IRechnungsSaldoService, RechnungsSaldoService>();
        services.AddTransient<StammdatenUebernahmeService>();
        services.AddTransient<StammdublettenService>();
        services.AddTransient<KundenAnkerService>();
        services.AddSingleton<IAppUpdateConfigService, AppUpdateConfigService>();
        services.AddSingleton<IAppUpdateService, VelopackUpdateService>();
        services.AddSingleton<IAppVersionService, AppVersionService>();
        services.AddTransient<Services.Sicherung.IDatenSicherungService, Services.Sicherung.DatenSicherungService>();
        services.AddTransient<IEInvoiceExportService, EN16931InvoiceExportService>();
        services.AddSingleton<Services.EInvoice.IEInvoiceValidationService, Services.EInvoice.En16931StructuralValidationService>();
        services.AddSingleton<Services.EInvoice.IExternalProcess, Services.EInvoice.SystemProcess>();
        services.AddSingleton<Services.EInvoice.IExternalXRechnungValidator, Services.EInvoice.ExternalXRechnungValidator>();
        services.AddTransient<IPdfInvoiceRenderService, PdfInvoiceRenderService>();
        services.AddTransient<IPdfMahnungRenderService, PdfMahnungRenderService>();
        services.AddTransient<IWordMahnungRenderService, WordMahnungRenderService>();
        services.AddTransient<IPdfReportsRenderService, PdfReportsRenderService>();
        services.AddTransient<IPdfInvoiceSaveService, PdfInvoiceSaveService>();
        services.AddSingleton<IRechnungValidator, RechnungValidator>();
        services.AddSingleton<MahnlaufTelemetryService>();
        services.AddSingleton<Core.Licensing.ILicenseStore, Services.Licensing.FileLicenseStore>();
        services.AddSingleton<Core.Licensing.ILicenseValidator, Services.Licensing.RsaLicenseValidator>();
        services.AddSingleton<Core.Licensing.ILicenseService, Services.Licensing.LicenseService>();
        services.AddSingleton<Core.Licensing.IFeatureGate, Services.Licensing.FeatureGate>();
        services.AddSingleton<Services.Features.ITrialStore, Services.Features.FileTrialStore>();
        services.AddSingleton<Services.Features.TrialEntitlementService>();
        services.AddSingleton<Services.Features.IAppFeatureStateService, Services.Features.AppFeatureStateService>();
        TryConfigurePdfServices(services);
        services.AddSingleton<EigeneDatenStorageService>();
        services.AddTransient<IDemoDataService, DemoDataService>();

        services.AddSingleton<DatabaseUpgradeService>();

        services.AddSingleton<Printing.IPlaceholderCatalog, Printing.PlaceholderCatalog>();
        services.AddSingleton<Printing.IDocTypeRequirements, Printing.DocTypeRequirements>();
        services.AddSingleton<Printing.ITemplateValidator, Printing.TemplateValidator>();
        services.AddSingleton<Services.IVorlagenPfadService, Services.VorlagenPfadService>();
        services.AddSingleton<Services.IAusgabePfadService, Services.AusgabePfadService>();
        // templateRootProvider asks the path service on every call, so the seeding root follows
        // the folder the service holds at that moment.
        services.AddSingleton<Printing.EmbeddedTemplateDefaults>(sp =>
            new Printing.EmbeddedTemplateDefaults(
                overrideRoot: null,
                templateRootProvider: () => sp.GetRequiredService<Services.IVorlagenPfadService>().AktuellerOrdner));
        services.AddTransient<Printing.IVorlagenTokenLeser, Printing.WordVorlagenTokenLeser>();
        services.AddTransient<Printing.IVorlagenPruefer, Printing.VorlagenPruefer>();
        services.AddTransient<Services.IVorlagenBibliothekService, Services.VorlagenBibliothekService>();
        services.AddSingleton<Services.IDokumentArchivService, Services.DokumentArchivService>();
        services.AddTransient<Services.IDokumentArtefaktService, Services.DokumentArtefaktService>();
        services.AddTransient<Services.IWordDokumentRenderService, Services.WordDokumentRenderService>();

        services.AddTransient<VorlagenViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<MahnlaufDiagnoseViewModel>();
        services.AddTransient<ProductsViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<MahnwesenViewModel>();
        // Unlike the other view models, SettingsViewModel is a singleton and keeps its state for
        // the lifetime of the container.
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<KundeEditViewModel>();
        services.AddTransient<ArtikelViewModel>();
        services.AddTransient<RechnungenViewModel>();
        services.AddTransient<InvoiceDisplayViewModel>();
        services.AddTransient<RechnungenEntwurfViewModel>();
        services.AddTransient<RechnungenOffenViewModel>();
        services.AddTransient<RechnungenUeberfaelligViewModel>();
        services.AddTransient<RechnungenBezahltViewModel>();
        services.AddTransient<ArtikelEditViewModel>();
        services.AddTransient<RechnungCreateViewModel>();
        services.AddTransient<PaymentCaptureViewModel>();
        services.AddTransient<PaymentViewModel>();
        services.AddTransient<KontenViewModel>();
        services.AddTransient<EigeneDatenViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<DevViewModel>();

        var provider = services.BuildServiceProvider();
        // Resolving the PDF export service here creates it eagerly and publishes it through the
        // static PdfExportServiceProvider.Current.
        TrySetPdfExportServiceProvider(provider);
        return provider;
    }

    /// <summary>
    /// Looks the license API up by reflection and calls its static RegisterLicense with the
    /// resolved key; with no key, a missing type or a missing method nothing is registered, and any
    /// exception is ignored.
    /// </summary>
    private static void TryRegisterSyncfusionLicense()
    {
        try
        {
            var licenseKey = ResolveSyncfusionLicenseKey();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return;
            }

            var assembly = System.Reflection.Assembly.Load("Syncfusion.Licensing");
            var providerType = assembly.GetType("Syncfusion.Licensing.SyncfusionLicenseProvider");
            var register = providerType?.GetMethod(
                "RegisterLicense",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (register is null)
            {
                return;
            }

            register.Invoke(null, new object?[] { licenseKey });
        }
        catch
        {
            // License registration should not block app startup.
        }
    }


    /// <summary>
    /// Priority: the SYNCFUSION_LICENSE_KEY environment variable (trimmed), then the config files,
    /// then the literal constant; a blank value at one source falls through to the next.
    /// </summary>
    private static string? ResolveSyncfusionLicenseKey()
    {
        var envKey = Environment.GetEnvironmentVariable("SYNCFUSION_LICENSE_KEY");
        if (!string.IsNullOrWhiteSpace(envKey))
        {
            return envKey.Trim();
        }

        var configKey = TryReadSyncfusionLicenseFromConfig();
        if (!string.IsNullOrWhiteSpace(configKey))
        {
            return configKey;
        }

        if (!string.IsNullOrWhiteSpace(SyncfusionLicenseLiteral))
        {
            return SyncfusionLicenseLiteral.Trim();
        }

        return null;
    }

    /// <summary>
    /// Blank lines and lines starting with # are skipped. A line without '=' is returned whole; a
    /// SYNCFUSION_LICENSE_KEY=value line (key compared case-insensitively) returns the trimmed
    /// value; any other pair, or that key with a blank value, is skipped and reading continues.
    /// Example: lines '# note', 'Other=1', then a bare line return the bare line. A file with
    /// nothing usable falls through to the next file.
    /// </summary>
    private static string? TryReadSyncfusionLicenseFromConfig()
    {
        foreach (var fileName in SyncfusionLicenseConfigFiles)
        {
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                continue;
            }

            foreach (var line in File.ReadLines(path))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                {
                    continue;
                }

                // Only the first '=' splits, so a value may itself contain '='.
                var separatorIndex = trimmed.IndexOf('=');
                if (separatorIndex < 0)
                {
                    return trimmed;
                }

                var key = trimmed[..separatorIndex].Trim();
                var value = trimmed[(separatorIndex + 1)..].Trim();

                if (key.Equals("SYNCFUSION_LICENSE_KEY", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Registers a factory, so the export service is built on first resolution; the two delegates
    /// read Branding at call time rather than capturing its current values.
    /// </summary>
    private static void TryConfigurePdfServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        try
        {
            services.AddSingleton<PersonalRechnungAvalonia.Models.IPdfExportService>(_ =>
                new PersonalRechnung.Syncfusion.PdfLayout.PdfLayoutExportService(
                    freiVermerkText: () => Branding.FreiVermerkText,
                    marke: () => Branding.BrandName));
        }
        catch
        {
            // PDF library unavailable – leave IPdfExportService unregistered.
        }
    }

    /// <summary>
    /// Any failure to resolve or construct the service leaves PdfExportServiceProvider.Current as
    /// it was.
    /// </summary>
    private static void TrySetPdfExportServiceProvider(IServiceProvider provider)
    {
        try
        {
            var svc = provider.GetRequiredService<PersonalRechnungAvalonia.Models.IPdfExportService>();
            PersonalRechnungAvalonia.Models.PdfExportServiceProvider.Current = svc;
        }
        catch
        {
            // If PDF library is missing, keep Current unchanged.
        }
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
    }
}
