using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVILOR.App.Config;

namespace SELVILOR.App.Services;

/// <summary>
/// Checks the update feed (config.Update.FeedUrl), downloads the offered installer into the temp
/// folder and checks its SHA-256 against the feed, and starts it in one of the three ways
/// <see cref="UpdateTimingRules.ApplyMode"/> names. The feed is a JSON object
/// {"version": "1.4.0", "url": "…/GarriRa-Setup-1.4.0.exe", "sha256": "…"}; a relative url is
/// taken relative to the feed. Check and download run on worker threads, apply on the UI thread.
/// </summary>
internal sealed class UpdateService
{
    /// <summary>
    /// One client for the feed and the download. The timeout covers the feed and the download's
    /// response headers; the installer's body is then read without a limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Func<AppConfig> _config;
    private readonly object _gate = new();
    /// <summary>The newer version the last check found; null after a check that found none.</summary>
    private UpdatePackage? _pending;
    /// <summary>The verified installer of _pending, once downloaded.</summary>
    private string? _downloadedPath;

    public UpdateService(Func<AppConfig> config)
    {
        _config = config;
    }

    public string CurrentVersion => AppBranding.Version;

    /// <summary>
    /// True for a copy the installer put in place, which leaves its uninstaller beside the
    /// program; a copy run from a build or unpacked by hand cannot update itself.
    /// </summary>
    public bool IsInstalled => File.Exists(Path.Combine(AppPaths.InstallRoot, "unins000.exe"));

    public string? PendingVersion
    {
        get
        {
            lock (_gate)
                return _pending?.Version;
        }
    }

    /// <summary>Where installers are downloaded; the temp folder is cleaned of old files at start.</summary>
    private static string DownloadDir => Path.Combine(AppPaths.Temp, "updates");

    /// <summary>
    /// Reads the feed. Failed for no feed address, no answer, a non-2xx status, an unreadable body,
    /// a version that is not a version, or a newer version without its installer's address and
    /// hash.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckAsync()
    {
        var feedUrl = _config().Update.FeedUrl?.Trim();
        if (string.IsNullOrEmpty(feedUrl))
            return UpdateCheckOutcome.Failed;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, feedUrl);
            // The running version travels in the user agent, as "GarriRa/1.3.2".
            request.Headers.UserAgent.TryParseAdd($"{AppBranding.Name}/{CurrentVersion}");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warn($"Update feed answered HTTP {(int)response.StatusCode}.");
                return UpdateCheckOutcome.Failed;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var feed = JsonSerializer.Deserialize<UpdateFeed>(json);
            var order = UpdateTimingRules.CompareVersions(feed?.Version, CurrentVersion);
            if (order == null)
            {
                AppLogger.Warn($"Update feed: unreadable version '{feed?.Version}'.");
                return UpdateCheckOutcome.Failed;
            }

            if (order <= 0)
            {
                lock (_gate)
                {
                    _pending = null;
                    _downloadedPath = null;
                }

                return UpdateCheckOutcome.NoUpdate;
            }

            if (string.IsNullOrWhiteSpace(feed!.Url) || string.IsNullOrWhiteSpace(feed.Sha256))
            {
                AppLogger.Warn($"Update feed offers {feed.Version} without an installer url and sha256.");
                return UpdateCheckOutcome.Failed;
            }

            var package = new UpdatePackage(feed.Version!.Trim(), new Uri(new Uri(feedUrl), feed.Url!.Trim()), feed.Sha256!.Trim());
            lock (_gate)
            {
                // A download already made for this same version stays usable.
                if (_pending?.Version != package.Version)
                    _downloadedPath = null;
                _pending = package;
            }

            return UpdateCheckOutcome.UpdateAvailable;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or UriFormatException or NotSupportedException)
        {
            AppLogger.Warn($"Update check failed: {ex.GetType().Name}: {ex.Message}");
            return UpdateCheckOutcome.Failed;
        }
    }

    /// <summary>
    /// Downloads the pending version's installer into the temp folder and keeps it only when its
    /// SHA-256 matches the feed's. True at once when that installer is already there; false
    /// without a pending version or on any failure, leaving no partial file behind.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        UpdatePackage? package;
        lock (_gate)
        {
            package = _pending;
            if (package == null)
                return false;
            if (_downloadedPath != null && File.Exists(_downloadedPath))
                return true;
        }

        var target = Path.Combine(DownloadDir, $"{AppBranding.Name}-Setup-{SafeFilePart(package.Version)}.exe");
        var partial = target + ".part";
        try
        {
            Directory.CreateDirectory(DownloadDir);
            using (var response = await Http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Warn($"Update download answered HTTP {(int)response.StatusCode}.");
                    return false;
                }

                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var file = File.Create(partial);
                await source.CopyToAsync(file).ConfigureAwait(false);
            }

            var actual = ComputeSha256(partial);
            if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Warn($"Update {package.Version}: SHA-256 mismatch (got {actual}); download discarded.");
                File.Delete(partial);
                return false;
            }

            if (File.Exists(target))
                File.Delete(target);
            File.Move(partial, target);
            lock (_gate)
            {
                if (ReferenceEquals(_pending, package))
                    _downloadedPath = target;
            }

            AppLogger.Info($"Update {package.Version} downloaded and verified: {target}");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException)
        {
            AppLogger.Warn($"Update download failed: {ex.GetType().Name}: {ex.Message}");
            TryDelete(partial);
            return false;
        }
    }

    /// <summary>
    /// The user's "update now": the installer runs with its progress shown and the program starts
    /// again afterwards; this copy exits. A failure is logged and the program keeps running.
    /// </summary>
    public void ApplyAndRestart()
    {
        try
        {
            if (!TryStartInstaller(UpdateTimingRules.ApplyMode.Interactive, out _))
            {
                AppLogger.Warn("Update: no downloaded installer to apply.");
                return;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Update: starting the installer failed: {ex.Message}");
            return;
        }

        Application.Exit();
    }

    /// <summary>
    /// The idle apply: starts the installer without a window, hands the installed version to
    /// <paramref name="beforeExit"/> (the post-update marker) and exits; the installer's chain
    /// starts the program again. False when no downloaded installer is there; a failure to start
    /// the installer throws, before anything was handed on.
    /// </summary>
    public bool ApplySilentlyAndRestart(Action<string?> beforeExit)
    {
        if (!TryStartInstaller(UpdateTimingRules.ApplyMode.SilentRestart, out var version))
            return false;

        beforeExit(version);
        Application.Exit();
        return true;
    }

    /// <summary>
    /// On the user's exit: starts the downloaded installer without a window and without a restart,
    /// and hands its version to <paramref name="onStarted"/> (the marker that announces it on the
    /// next start). Does nothing when no installer is there; the caller exits.
    /// </summary>
    public void ApplyOnExit(Action<string?> onStarted)
    {
        if (TryStartInstaller(UpdateTimingRules.ApplyMode.OnExit, out var version))
            onStarted(version);
    }

    private bool TryStartInstaller(UpdateTimingRules.ApplyMode mode, out string? version)
    {
        string? path;
        lock (_gate)
        {
            version = _pending?.Version;
            path = _downloadedPath;
        }

        if (path == null || !File.Exists(path))
        {
            lock (_gate)
                _downloadedPath = null;
            return false;
        }

        AppLogger.Info($"Update: starting installer {path} ({mode}).");
        using var process = Process.Start(UpdateTimingRules.InstallerCommand(path, AppPaths.GetExecutablePath(), mode));
        return true;
    }

    private static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>Keeps letters, digits, dots and dashes, so the feed's version cannot leave the folder.</summary>
    private static string SafeFilePart(string text) =>
        new(text.Where(c => char.IsLetterOrDigit(c) || c is '.' or '-').ToArray());

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record UpdatePackage(string Version, Uri Url, string Sha256);

    private sealed class UpdateFeed
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
    }
}
