/*
 * Checks for and installs application updates through Velopack or, in the simulated mode, compares
 * the version from a JSON feed fetched over HTTP with the running version. CheckForUpdatesAsync
 * loads the configuration, builds an UpdateManager from the source type via CreateManager,
 * CreateDownloader and NormalizeSourceUrl, and stores the manager, the found update and a
 * simulation flag in fields. DownloadAndApplyAsync reads only those fields, so it has to follow a
 * check on the same instance. Extra HTTP headers and a bearer token reach Velopack through the
 * nested downloader, which lays them over each request's own headers. Cancellation is rethrown,
 * while other failures become status messages.
 */
using System.Net.Http;
using Velopack;
using Velopack.Sources;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services;

/// <summary>
/// Velopack/GitHub-basierte Auto-Updates.
/// Konfiguration kommt aus <see cref="IAppUpdateConfigService"/>.
/// </summary>
public sealed class VelopackUpdateService : IAppUpdateService
{
    /// <summary>
    /// Read before GitHubTokenFallbackEnvVar and before the token stored in the configuration; the
    /// first non-blank of the three is used.
    /// </summary>
    private const string GitHubTokenEnvVar = "PERSONALRECHNUNG_GITHUB_TOKEN";
    private const string GitHubTokenFallbackEnvVar = "GITHUB_TOKEN";

    private readonly IAppUpdateConfigService _configService;
    private readonly IAppVersionService _versionService;
    /// <summary>
    /// Loads the simulated feed; a caller can inject it so CheckSimulatedAsync runs without network
    /// access, otherwise FetchFeedJsonAsync is used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _fetchFeedJson;

    /// <summary>
    /// Set by the latest check and read by DownloadAndApplyAsync; a simulated check resets this and
    /// _lastUpdate to null.
    /// </summary>
    private UpdateManager? _updateManager;
    private UpdateInfo? _lastUpdate;

    // Gesetzt, wenn der simulierte Feed (neuere Version) erkannt wurde. Die
    // Installation wird dann simuliert — es gibt in diesem Modus kein echtes
    // Release-Asset zum Herunterladen/Anwenden.
    private bool _simulated;

    public VelopackUpdateService(
        IAppUpdateConfigService configService,
        IAppVersionService versionService,
        Func<string, CancellationToken, Task<string>>? fetchFeedJson = null)
    {
        _configService = configService;
        _versionService = versionService;
        _fetchFeedJson = fetchFeedJson ?? FetchFeedJsonAsync;
    }

    public async Task<AppUpdateStatus> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            var config = await _configService.LoadAsync(ct);
            if (!config.Enabled)
            {
                return new AppUpdateStatus(false, null, null);
            }

            // Simulierte Updates: eigener Modus, nutzt keinen UpdateManager.
            if (config.SourceType == UpdateSourceType.Simuliert)
            {
                return await CheckSimulatedAsync(config, ct);
            }

            // Cleared here so that a real check after a simulated one lets DownloadAndApplyAsync
            // install again instead of reporting a simulated install.
            _simulated = false;
            // Replaces any manager from an earlier check; null means the source type is not
            // allowed or the fields its case requires are blank.
            _updateManager = CreateManager(config);
            if (_updateManager is null)
            {
                return new AppUpdateStatus(false, null, null);
            }

            // An app that was not installed through Velopack, such as a portable copy, cannot be
            // updated, so the check stops with an explanatory message.
            if (!_updateManager.IsInstalled)
            {
                return new AppUpdateStatus(false, null, AppText.Get("Update_Message_PortableSkipped"));
            }

            _lastUpdate = await _updateManager.CheckForUpdatesAsync();
            // A null result and a result without a full release both count as no update.
            if (_lastUpdate?.TargetFullRelease is null)
            {
                return new AppUpdateStatus(false, null, null);
            }

            return new AppUpdateStatus(
                true,
                _lastUpdate.TargetFullRelease.Version?.ToString(),
                AppText.Get("Update_Message_Available"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the caller can tell it apart from failures, which are
            // turned into a status carrying the exception text.
            throw;
        }
        catch (Exception ex)
        {
            return new AppUpdateStatus(false, null, ex.Message);
        }
    }

    public async Task<AppUpdateStatus> DownloadAndApplyAsync(CancellationToken ct = default)
    {
        try
        {
            // In simulated mode there is no release asset to download, so only a message is
            // returned.
            if (_simulated)
            {
                return new AppUpdateStatus(false, null, AppText.Get("Update_Message_SimulatedInstall"));
            }

            // Also hit when no check has run yet on this instance, or when the last check found
            // nothing.
            if (_updateManager is null || _lastUpdate?.TargetFullRelease is null)
            {
                return new AppUpdateStatus(false, null, AppText.Get("Update_Message_None"));
            }

            await _updateManager.DownloadUpdatesAsync(_lastUpdate, cancelToken: ct);
            // ApplyUpdatesAndExit hands over to the Velopack updater and ends the process, so the
            // return below is reached only if this call comes back.
            _updateManager.ApplyUpdatesAndExit(_lastUpdate.TargetFullRelease);

            return new AppUpdateStatus(false, null, AppText.Get("Update_Message_Installing"));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // On failure the status keeps the true flag and the pending version that a successful
            // check produced, with the exception text as message.
            return new AppUpdateStatus(true, _lastUpdate?.TargetFullRelease?.Version?.ToString(), ex.Message);
        }
    }

    /// <summary>
    /// Simuliert die Auto-Update-Suche gegen einen Update-Feed
    /// (<c>{"version":"…","notes":"…","released":"…"}</c>) per HTTP-GET.
    /// Installiert/startet nichts — dient nur zum Testen der Update-Anzeige.
    /// </summary>
    private async Task<AppUpdateStatus> CheckSimulatedAsync(AppUpdateConfig config, CancellationToken ct)
    {
        // Set first, so even an early return below leaves the service in simulated mode and
        // DownloadAndApplyAsync never touches a manager from an earlier real check.
        _simulated = true;
        _updateManager = null;
        _lastUpdate = null;

        var feedUrl = config.FeedUrl;
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            return new AppUpdateStatus(false, null, AppText.Get("Update_Error_FeedNoUrl"));
        }

        string json;
        try
        {
            json = await _fetchFeedJson(feedUrl, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Netzwerk-/DNS-/Timeout-/HTTP-Fehler: dem Nutzer ruhig „nicht
            // erreichbar" melden, ohne den Bereich in einen Fehlerzustand zu
            // bringen.
            return new AppUpdateStatus(false, null, AppText.Get("Update_Error_FeedUnreachable"));
        }

        var entry = SimulatedUpdateFeed.Parse(json);
        if (entry is null || string.IsNullOrWhiteSpace(entry.Version))
        {
            // Unlesbarer Feed: ruhig eine Meldung anzeigen,
            // den Bereich NICHT in einen Fehlerzustand bringen.
            return new AppUpdateStatus(false, null, AppText.Get("Update_Error_FeedInvalid"));
        }

        var currentVersion = _versionService.GetVersionInfo().AppVersion;
        // An equal or older feed version yields false but still reports the feed's version, so the
        // display can show what the feed offers.
        return SimulatedUpdateFeed.IsNewerVersion(entry.Version, currentVersion)
            ? new AppUpdateStatus(true, entry.Version, AppText.Get("Update_Message_Available"))
            : new AppUpdateStatus(false, entry.Version, AppText.Get("Update_Check_None"));
    }

    private static async Task<string> FetchFeedJsonAsync(string url, CancellationToken ct)
    {
        // A new client per call with a 10-second timeout; a timeout surfaces as an exception that
        // CheckSimulatedAsync reports as an unreachable feed.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        return await client.GetStringAsync(url, ct);
    }

    /// <summary>
    /// Bildet eine <see cref="AppUpdateConfig"/> auf einen <see cref="UpdateManager"/>
    /// ab. <see langword="null"/> wenn die Konfiguration unvollständig ist.
    /// </summary>
    private static UpdateManager? CreateManager(AppUpdateConfig config)
    {
        if (!IsSourceTypeAllowed(config.SourceType))
        {
            return null;
        }

        // A blank channel becomes null so no explicit channel is set; otherwise the trimmed value
        // is passed.
        var options = new UpdateOptions { ExplicitChannel = string.IsNullOrWhiteSpace(config.Channel) ? null : config.Channel.Trim() };
        var downloader = CreateDownloader(config);
        var sourceUrl = NormalizeSourceUrl(config.SourceUrl);

        // Each case carries a guard on its required fields; when the guard fails, evaluation falls
        // to the discard arm and returns null. For Github with owner "a", repo "b" and no source
        // URL, the source URL is built from owner and repo; a configured source URL takes
        // precedence.
        return config.SourceType switch
        {
            UpdateSourceType.Github
                when !string.IsNullOrWhiteSpace(config.Owner) && !string.IsNullOrWhiteSpace(config.Repo)
                => new UpdateManager(new GithubSource(sourceUrl ?? $"https://github.com/{config.Owner}/{config.Repo}", null, config.Prerelease, downloader), options),

            UpdateSourceType.SimpleWeb
                when !string.IsNullOrWhiteSpace(sourceUrl)
                => new UpdateManager(new SimpleWebSource(sourceUrl, downloader), options),

            UpdateSourceType.SimpleFile
                when !string.IsNullOrWhiteSpace(sourceUrl)
                => new UpdateManager(new SimpleFileSource(new DirectoryInfo(sourceUrl)), options),

            UpdateSourceType.VelopackFlow
                when !string.IsNullOrWhiteSpace(sourceUrl)
                => new UpdateManager(new VelopackFlowSource(sourceUrl, downloader), options),

            // GitLab/Gitea: wie GitHub über dieselben Owner/Repo-Felder.
            UpdateSourceType.Gitlab
                when !string.IsNullOrWhiteSpace(config.Owner) && !string.IsNullOrWhiteSpace(config.Repo)
                => new UpdateManager(new GitlabSource(sourceUrl ?? $"https://gitlab.com/{config.Owner}/{config.Repo}", null, config.Prerelease, downloader), options),

            UpdateSourceType.Gitea
                when !string.IsNullOrWhiteSpace(config.Owner) && !string.IsNullOrWhiteSpace(config.Repo)
                => new UpdateManager(new GiteaSource(sourceUrl ?? $"https://gitea.com/{config.Owner}/{config.Repo}", null, config.Prerelease, downloader), options),

            _ => null,
        };
    }

    private static bool IsSourceTypeAllowed(UpdateSourceType sourceType)
    {
        // Lokale Datei-Updates sind in dieser App nicht zugelassen.
        return sourceType != UpdateSourceType.SimpleFile;
    }

    /// <summary>
    /// Collects configured headers and the resolved token; with nothing to send it returns null, so
    /// the sources receive no custom downloader.
    /// </summary>
    private static IFileDownloader? CreateDownloader(AppUpdateConfig config)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (config.Headers is not null)
        {
            foreach (var header in config.Headers)
            {
                // Pairs with a blank key or value are skipped; keys are trimmed and compared
                // case-insensitively, so "accept" and "Accept" collapse into one entry holding the
                // later value.
                if (!string.IsNullOrWhiteSpace(header.Key) && !string.IsNullOrWhiteSpace(header.Value))
                {
                    headers[header.Key.Trim()] = header.Value;
                }
            }
        }

        var token = ResolveGitHubToken(config);
        if (!string.IsNullOrWhiteSpace(token))
        {
            // Because of the case-insensitive comparer, this replaces a configured "authorization"
            // header of any casing.
            headers["Authorization"] = $"Bearer {token.Trim()}";
        }

        return headers.Count == 0 ? null : new ConfiguredDownloader(headers);
    }

    /// <summary>
    /// Priority is the app-specific environment variable, then GITHUB_TOKEN, then the
    /// configuration; null when all three are blank.
    /// </summary>
    private static string? ResolveGitHubToken(AppUpdateConfig config)
    {
        var envToken = Environment.GetEnvironmentVariable(GitHubTokenEnvVar);
        if (!string.IsNullOrWhiteSpace(envToken))
        {
            return envToken;
        }

        var fallbackToken = Environment.GetEnvironmentVariable(GitHubTokenFallbackEnvVar);
        if (!string.IsNullOrWhiteSpace(fallbackToken))
        {
            return fallbackToken;
        }

        return string.IsNullOrWhiteSpace(config.GitHubToken) ? null : config.GitHubToken;
    }

    /// <summary>
    /// Ordinary strings are only trimmed; a file URI is turned into its local path, the form
    /// DirectoryInfo expects for SimpleFileSource.
    /// </summary>
    private static string? NormalizeSourceUrl(string? sourceUrl)
    {
        if (string.IsNullOrWhiteSpace(sourceUrl))
        {
            return null;
        }

        var trimmed = sourceUrl.Trim();
        if (trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(trimmed, UriKind.Absolute, out var fileUri)
            && fileUri.IsFile)
        {
            return fileUri.LocalPath;
        }

        return trimmed;
    }

    /// <summary>
    /// Wraps HttpClientFileDownloader and adds the configured headers to every file, byte and
    /// string download Velopack requests.
    /// </summary>
    private sealed class ConfiguredDownloader : IFileDownloader
    {
        private readonly IDictionary<string, string> _headers;
        private readonly HttpClientFileDownloader _inner = new();

        public ConfiguredDownloader(IDictionary<string, string> headers)
        {
            _headers = headers;
        }

        public Task DownloadFile(string url, string filePath, Action<int>? progress, IDictionary<string, string>? authorization, double timeout, CancellationToken cancelToken)
            => _inner.DownloadFile(url, filePath, progress, MergeHeaders(authorization), timeout, cancelToken);

        public Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? authorization, double timeout)
            => _inner.DownloadBytes(url, MergeHeaders(authorization), timeout);

        public Task<string> DownloadString(string url, IDictionary<string, string>? authorization, double timeout)
            => _inner.DownloadString(url, MergeHeaders(authorization), timeout);

        /// <summary>
        /// Copies the per-call headers first and then overlays the configured ones, so configured
        /// values win on key conflicts. Example: a call passing "authorization: x" with configured
        /// "Authorization: Bearer t" ends with one entry holding "Bearer t". A fresh dictionary per
        /// call leaves both inputs unchanged.
        /// </summary>
        private Dictionary<string, string> MergeHeaders(IDictionary<string, string>? existing)
        {
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (existing is not null)
            {
                foreach (var entry in existing)
                {
                    merged[entry.Key] = entry.Value;
                }
            }

            foreach (var entry in _headers)
            {
                merged[entry.Key] = entry.Value;
            }

            return merged;
        }
    }
}
