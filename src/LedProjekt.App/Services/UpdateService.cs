using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using LedProjekt.App.Logging;

namespace LedProjekt.App.Services
{
    /// <summary>
    /// Updates a single <see cref="IUpdateClient"/> at a time and serializes construction,
    /// discovery result, and restart ownership under one lock.
    /// </summary>
    public sealed class UpdateService
    {
        private const string FeedBase = "https://auralis.example/updates";
        private const string LatestJsonUrl = "https://auralis.example/latest.json";
        private const string DownloadPageUrl = "https://auralis.example/#download";

        private readonly Func<string, IUpdateClient> _createClient;
        private readonly Func<Task> _prepareForRestart;
        private readonly Action _shutdown;
        private readonly string _buildChannel;
        private readonly object _sync = new();
        private bool _restarting;
        private IUpdateClient _mgr;
        private Velopack.UpdateInfo? _pending;

        /// <summary>
        /// Production wiring: clients point at FeedBase/&lt;channel&gt;; restart preparation fails
        /// with an exception when the current Application is not the App type.
        /// </summary>
        public UpdateService(string? channel)
            : this(
                channel,
                ReadBuildChannel(),
                ch => new VelopackUpdateClient(FeedBase + "/" + ch, ch),
                () => (System.Windows.Application.Current as App)?.PrepareForRestartAsync()
                      ?? Task.FromException(new InvalidOperationException("Auralis application is not running.")),
                () => System.Windows.Application.Current.Shutdown())
        {
        }

        internal UpdateService(
            string? channel,
            string? buildChannel,
            Func<string, IUpdateClient> createClient,
            Func<Task> prepareForRestart,
            Action shutdown)
        {
            ArgumentNullException.ThrowIfNull(createClient);
            ArgumentNullException.ThrowIfNull(prepareForRestart);
            ArgumentNullException.ThrowIfNull(shutdown);
            // Build channel falls back to "stable" when the embedded value is missing or not one
            // of the two known names.
            _buildChannel = CanonicalChannel(buildChannel) ?? "stable";
            _createClient = createClient;
            _prepareForRestart = prepareForRestart;
            _shutdown = shutdown;
            Channel = NormalizeChannel(channel);
            _mgr = _createClient(Channel);
        }

        /// <summary>Active update channel: a build's embedded identity, or the user's valid choice.</summary>
        public string Channel { get; private set; }

        /// <summary>Switches channel and creates a fresh client for that feed.</summary>
        public void SetChannel(string? channel)
        {
            // Any value other than "edge" or "stable" (after trim and lowercasing) means the
            // build's own channel, so a null or unknown setting never selects a feed.
            var normalized = NormalizeChannel(channel);
            lock (_sync)
            {
                if (string.Equals(normalized, Channel, StringComparison.Ordinal))
                {
                    return;
                }

                Channel = normalized;
                // A download from the old feed must not be applied after a switch, so pending and
                // ready state are dropped with the client.
                _pending = null;
                UpdateReady = false;
                _mgr = _createClient(normalized);
            }
            AppLogger.Info("Update channel switched to '" + normalized + "'.");
        }

        private string NormalizeChannel(string? channel) => CanonicalChannel(channel) ?? _buildChannel;

        private static string? CanonicalChannel(string? channel) => channel?.Trim().ToLowerInvariant() switch
        {
            "edge" => "edge",
            "stable" => "stable",
            _ => null,
        };

        internal static string ReadBuildChannel() =>
            Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "Auralis.UpdateChannel")?.Value ?? "stable";

        /// <summary>True when the app is running from a Velopack install (have an update feed).</summary>
        public bool IsInstalled => _mgr.IsInstalled;

        /// <summary>A new version has been downloaded and is ready to install on exit.</summary>
        public bool UpdateReady { get; private set; }

        /// <summary>Current installed version (Velopack first, assembly fallback).</summary>
        public string CurrentVersion =>
            StripBuildMetadata(_mgr.CurrentVersion ?? Assembly.GetExecutingAssembly()
                              .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                              ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unbekannt");

        /// <summary>
        /// Searches for, and for installed builds downloads, an update. Portable builds ask the
        /// release server and leave installing to the browser.
        /// </summary>
        public async Task<string?> CheckAsync(IProgress<int>? progress = null)
        {
            IUpdateClient mgr;
            lock (_sync)
            {
                // Cleared at the start of every check, so a failed or empty check reports no ready
                // update even if one was downloaded before.
                UpdateReady = false;
                mgr = _mgr;
            }
            if (!mgr.IsInstalled)
            {
                // Portable: ask the release server's latest.json directly; no updater available.
                return await CheckPortableAsync().ConfigureAwait(false);
            }
            var pending = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (pending is null)
            {
                return null;
            }
            await mgr.DownloadUpdatesAsync(pending, progress is null ? null : progress.Report).ConfigureAwait(false);
            lock (_sync)
            {
                // If the channel changed during download, _mgr was replaced; the result belongs to
                // the old feed and is discarded.
                if (!ReferenceEquals(mgr, _mgr))
                {
                    return null;
                }
                _pending = pending;
                UpdateReady = true;
            }
            return pending.TargetFullRelease?.Version.ToString();
        }

        /// <summary>Shuts down cleanly and hands over to the updater; reopens the app afterwards.</summary>
        public async Task ApplyAndRestartAsync()
        {
            lock (_sync)
            {
                // Only one restart may run at once; a second call returns immediately.
                if (_restarting)
                {
                    return;
                }
                _restarting = true;
            }
            try
            {
                IUpdateClient mgr;
                Velopack.UpdateInfo? pending;
                lock (_sync)
                {
                    mgr = _mgr;
                    pending = _pending;
                }
                if (pending is null)
                {
                    return;
                }

                // The hand-off must wait until the app has been prepared for the restart.
                await _prepareForRestart().ConfigureAwait(true);
                lock (_sync)
                {
                    // A channel switch during the preparation dropped this client and its download:
                    // they are not applied, and the prepared app still shuts down.
                    if (!ReferenceEquals(mgr, _mgr))
                    {
                        pending = null;
                    }
                }
                // The updater is told to wait for this process to exit; the shutdown call below
                // then starts that exit.
                if (pending is not null)
                {
                    mgr.WaitExitThenApplyUpdates(pending);
                }
                lock (_sync)
                {
                    _pending = null;
                    UpdateReady = false;
                }
                _shutdown();
            }
            finally
            {
                lock (_sync)
                {
                    // Reset even on failure or early return so a later attempt can retry.
                    _restarting = false;
                }
            }
        }

        /// <summary>Opens the website download page in the browser.</summary>
        public static void OpenDownloadPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Update: could not open download page: " + ex.Message);
            }
        }

        private async Task<string?> CheckPortableAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var json = await http.GetStringAsync(LatestJsonUrl).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("version", out var v))
                {
                    return null;
                }
                var remote = v.GetString();
                if (string.IsNullOrWhiteSpace(remote))
                {
                    return null;
                }
                // Any difference counts as an update, including an older remote version; there is
                // no ordering check.
                return string.Equals(StripBuildMetadata(remote), CurrentVersion, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : remote;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Update: portable check failed: " + ex.Message);
                throw;
            }
        }

        // Build version may carry metadata ("+<hash>"); the feed and latest.json only ever
        // name release versions, so the suffix must never be compared.
        private static string StripBuildMetadata(string version)
        {
            var plus = version.IndexOf('+', StringComparison.Ordinal);
            return plus < 0 ? version : version[..plus];
        }
    }
}
