/*
 * Wraps Velopack's UpdateManager for one feed URL and channel behind IUpdateClient, forwarding
 * each call unchanged.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace LedProjekt.App.Services;

internal sealed class VelopackUpdateClient : IUpdateClient
{
    private readonly UpdateManager _manager;

    public VelopackUpdateClient(string feedUrl, string channel)
    {
        // SimpleWebSource reads release metadata from the feed URL; ExplicitChannel selects which
        // channel's releases are considered.
        _manager = new UpdateManager(
            new SimpleWebSource(feedUrl),
            new UpdateOptions { ExplicitChannel = channel });
    }

    public bool IsInstalled => _manager.IsInstalled;
    /// <summary>
    /// Null when the manager reports no version.
    /// </summary>
    public string? CurrentVersion => _manager.CurrentVersion?.ToString();

    public Task<UpdateInfo?> CheckForUpdatesAsync() => _manager.CheckForUpdatesAsync();

    public Task DownloadUpdatesAsync(UpdateInfo update, Action<int>? progress)
        => _manager.DownloadUpdatesAsync(update, progress);

    public void WaitExitThenApplyUpdates(UpdateInfo update)
        => _manager.WaitExitThenApplyUpdates(update);
}
