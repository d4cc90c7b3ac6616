using System.Net;
using System.Net.Sockets;
using LedProjekt.App.Api;
using LedProjekt.App.FanControl;
using LedProjekt.App.FxControl;
using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Cpu;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Lhm;
using LedProjekt.Hardware.Providers;
using OpenRGB.NET;

namespace LedProjekt.Tests;

/// <summary>
/// The App's parts joined as App.OnStartup joins them, on the stand-ins: the simulated LHM machine,
/// a simulated OpenRGB server on a free port and a temp folder for profile files. AppLogger is not
/// initialised, so nothing is written under LOCALAPPDATA.
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    /// <summary>Temp folder for settings/profile files; deleted on dispose.</summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("ledprojekt-tests-").FullName;
    /// <summary>Port of the simulated OpenRGB server the provider talks to.</summary>
    public int OpenRgbPort { get; } = FreePort();
    public LhmComputerHost Lhm { get; } = new();
    public OpenRgbLedProvider OpenRgb { get; }
    public AsusAuraDirectLedProvider AuraDirect { get; } = new();
    public LhmSensorProvider Sensors { get; }
    public LhmFanProvider FanProvider { get; }
    public CapabilityDetector Detector { get; }
    /// <summary>Fan controller on <c>Folder/fan-profiles.json</c>; not started, as with the App's default.</summary>
    public FanController Fans { get; }
    /// <summary>Effect runner with the App's resolver for "openrgb" and "asus-aura-direct".</summary>
    public EffectRunner Effects { get; }
    public CcdMonitor Ccd { get; } = new();
    /// <summary>The API once <see cref="StartApi"/> ran.</summary>
    public ApiServer? Api { get; private set; }

    private HttpClient? _client;

    public TestHost()
    {
        SimulatedOpenRgbServer.Start("127.0.0.1", OpenRgbPort);
        OpenRgb = new OpenRgbLedProvider("127.0.0.1", OpenRgbPort, "Auralis");
        Sensors = new LhmSensorProvider(Lhm);
        FanProvider = new LhmFanProvider(Lhm);
        Detector = new CapabilityDetector([OpenRgb, AuraDirect, new UnknownHidLedProvider()], [FanProvider], [Sensors]);
        Fans = new FanController(FanProvider, Sensors, new FanProfileStore(Path.Combine(Folder, "fan-profiles.json")));
        Effects = new EffectRunner(id => id switch
        {
            "openrgb" => OpenRgb,
            "asus-aura-direct" => AuraDirect,
            _ => null,
        }, AppLogger.Info);
    }

    /// <summary>Discovery as the App runs it: the detector inside the LED controller's discovery, so the controller knows the devices.</summary>
    public Task<CapabilityMatrix> DiscoverAsync() =>
        Effects.Controller.DiscoverAsync(() => Detector.RunAsync(), m => m.Leds);

    /// <summary>Starts the API on a free port (default <see cref="ApiSettings"/>) and returns a client for it on loopback.</summary>
    public HttpClient StartApi(ApiSettings? settings = null)
    {
        int port = FreePort();
        Api = new ApiServer(Detector, OpenRgb, Sensors, AuraDirect, Fans, FanProvider, Effects, Ccd,
            settings ?? ApiSettings.Default, port);
        Api.Start();
        return _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>The controllers as the simulated OpenRGB server holds them now.</summary>
    public Device[] OpenRgbDevices()
    {
        using var client = new OpenRgbClient("127.0.0.1", OpenRgbPort, "t", true, 1000, 4);
        return client.GetAllControllerData();
    }

    /// <summary>Polls <paramref name="condition"/> every 20 ms for at most 5 s; true once it holds.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(20);
        }
        return true;
    }

    /// <summary>A loopback TCP port that was free a moment ago.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Releases in the App's shutdown order, then stops the simulated server and deletes <see cref="Folder"/>.</summary>
    public async ValueTask DisposeAsync()
    {
        _client?.Dispose();
        Api?.Dispose();
        await Fans.DisposeAsync();
        await Effects.DisposeAsync();
        Ccd.Dispose();
        AuraDirect.Dispose();
        OpenRgb.Dispose();
        Lhm.Dispose();
        SimulatedOpenRgbServer.Stop("127.0.0.1", OpenRgbPort);
        Directory.Delete(Folder, recursive: true);
    }
}
