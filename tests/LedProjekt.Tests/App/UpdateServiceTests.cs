/*
 * Tests UpdateService through a FakeClient that writes check, download and apply into a shared
 * _log. The prepare and shutdown callbacks from Create write into the same log, so each test
 * asserts the exact order of the whole update flow. The factory passed to UpdateService receives
 * the normalised channel and creates a new client. _client therefore always holds the most recent
 * one, so a test can make its apply step fail. One test routes a portable check through a local
 * proxy that answers 502. That changes HttpClient.DefaultProxy for the whole process, hence the
 * serial collection.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using LedProjekt.App.Services;
using LedProjekt.App.Settings;
using LedProjekt.App.ViewModels;
using Velopack;

namespace LedProjekt.Tests.App;

/// <summary>Runs alone: the portable check swaps the process-wide default proxy.</summary>
[CollectionDefinition(nameof(UpdateServiceTests), DisableParallelization = true)]
public sealed class UpdateServiceCollection;

/// <summary>UpdateService over a test's update client; prepare, apply and shutdown go into one log.</summary>
[Collection(nameof(UpdateServiceTests))]
public sealed class UpdateServiceTests
{
    private readonly List<string> _log = [];

    /// <summary>
    /// installed selects the installed or portable path; a null offer means "no update".
    /// </summary>
    private sealed class FakeClient(string channel, List<string> log, bool installed, UpdateInfo? offer) : IUpdateClient
    {
        public int ApplyFailures { get; set; }
        public bool IsInstalled => installed;
        public string? CurrentVersion => "1.0.0";
        public Task<UpdateInfo?> CheckForUpdatesAsync() { log.Add("check " + channel); return Task.FromResult(offer); }
        public Task DownloadUpdatesAsync(UpdateInfo update, Action<int>? progress) { log.Add("download"); progress?.Invoke(100); return Task.CompletedTask; }
        public void WaitExitThenApplyUpdates(UpdateInfo update)
        {
            // Post-decrement: throws while ApplyFailures was positive, so a value of 1 fails
            // exactly once.
            if (ApplyFailures-- > 0) throw new IOException("Update.exe fehlt");
            log.Add("apply " + update.TargetFullRelease.Version);
        }
    }

    private sealed class LogProgress(List<string> log) : IProgress<int>
    {
        public void Report(int value) => log.Add("progress " + value);
    }

    private FakeClient? _client;

    /// <summary>
    /// The second constructor argument is passed as null. The factory builds an UpdateInfo only
    /// when an offer version is given.
    /// </summary>
    private UpdateService Create(string? channel, string? offer = null, bool installed = true) => new(
        channel, null,
        ch => _client = new FakeClient(ch, _log, installed,
            offer is null ? null : new UpdateInfo(new VelopackAsset { Version = SemanticVersion.Parse(offer) }, false)),
        () => { _log.Add("prepare"); return Task.CompletedTask; },
        () => _log.Add("shutdown"));

    [Fact]
    public async Task FoundUpdate_IsDownloaded_ThenRestartPreparesAppliesAndShutsDown()
    {
        var updates = Create("stable", "1.2.0");

        Assert.Equal("1.2.0", await updates.CheckAsync(new LogProgress(_log)));
        Assert.True(updates.UpdateReady);
        await updates.ApplyAndRestartAsync();

        // Progress 100 is logged between download and prepare. Apply runs after prepare and before
        // shutdown, and UpdateReady clears after a successful hand-off.
        Assert.Equal(["check stable", "download", "progress 100", "prepare", "apply 1.2.0", "shutdown"], _log);
        Assert.False(updates.UpdateReady);
    }

    [Fact]
    public async Task FailedHandOff_KeepsTheUpdate_SoARetryAppliesIt()
    {
        var updates = Create("stable", "1.2.0");
        await updates.CheckAsync();
        _client!.ApplyFailures = 1;

        // Apply fails after prepare already ran, and the downloaded update stays ready.
        await Assert.ThrowsAsync<IOException>(updates.ApplyAndRestartAsync);
        Assert.True(updates.UpdateReady);
        await updates.ApplyAndRestartAsync();

        // Prepare runs again on the retry, but there is no second check or download.
        Assert.Equal(["check stable", "download", "prepare", "prepare", "apply 1.2.0", "shutdown"], _log);
    }

    [Fact]
    public async Task NoUpdate_LeavesNothingToApply_AndRestartReleasesNothing()
    {
        var updates = Create("stable");

        Assert.Null(await updates.CheckAsync());
        // With nothing downloaded, ApplyAndRestartAsync neither prepares nor shuts down.
        await updates.ApplyAndRestartAsync();

        Assert.False(updates.UpdateReady);
        Assert.Equal(["check stable"], _log);
    }

    [Fact]
    public async Task EdgeChannel_SwitchesTheNormalisedChannel_SavesIt_AndDropsTheOldFeedsDownload()
    {
        // An unknown channel falls back to "stable".
        Assert.Equal("stable", Create("nightly").Channel);
        // Whitespace and case are trimmed away, so " EDGE " becomes the "edge" channel.
        var updates = Create(" EDGE ", "1.2.0");
        UpdatesSettings? saved = null;
        var about = new AboutUpdateViewModel(updates, new UpdatesSettings { Channel = " EDGE " }, s => saved = s);
        Assert.True(about.EdgeChannel);
        await about.CheckCommand.ExecuteAsync(null);
        Assert.True(about.RestartCommand.CanExecute(null));

        // Turning edge off switches the service to "stable" and saves the setting. It also drops
        // the update downloaded from the edge feed, so Restart is disabled and the apply below
        // logs nothing.
        about.EdgeChannel = false;

        Assert.Equal("stable", updates.Channel);
        Assert.Equal("stable", saved?.Channel);
        Assert.False(about.RestartCommand.CanExecute(null));
        await updates.ApplyAndRestartAsync();
        await updates.CheckAsync();
        // The stable check makes a new client and downloads again.
        Assert.Equal(["check edge", "download", "check stable", "download"], _log);
    }

    [Fact]
    public async Task PortableCheck_ThatCannotReachTheFeed_ShowsAFailure()
    {
        // The feed address is a constant; a loopback proxy that refuses the tunnel takes the
        // request, so nothing leaves this machine.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        // Accepts one connection, reads the request and refuses the tunnel with 502, so the update
        // check fails locally.
        var refused = Task.Run(async () =>
        {
            using var socket = await proxy.AcceptSocketAsync();
            await socket.ReceiveAsync(new byte[4096]);
            await socket.SendAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        });
        var previous = HttpClient.DefaultProxy;
        // The second argument, bypassOnLocal = true, skips the proxy for local addresses only; the
        // remote feed address still goes through it.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port, true);
        try
        {
            // installed: false selects the portable check, which uses HttpClient and so the proxy
            // above.
            var about = new AboutUpdateViewModel(Create("stable", installed: false), new UpdatesSettings(), _ => { });
            await about.CheckCommand.ExecuteAsync(null);

            // Waiting on the listener task confirms the request really reached the proxy, and
            // surfaces its exceptions.
            await refused.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.StartsWith("Fehler: ", about.StatusText);
        }
        finally
        {
            HttpClient.DefaultProxy = previous;
        }
    }
}
