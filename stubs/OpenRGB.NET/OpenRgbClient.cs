// Stand-in for the OpenRGB SDK client and a simulated OpenRGB server with its LED controllers.
// No socket is opened: servers live in-process, keyed by "ip:port", and answer only on loopback
// addresses once started with SimulatedOpenRgbServer.Start (127.0.0.1:6742 from the start). Only
// the members LedProjekt calls.
using System.Net;
using System.Net.Sockets;

namespace OpenRGB.NET;

/// <summary>In-process OpenRGB servers. Tests start one on their own port and stop it to take it offline.</summary>
public static class SimulatedOpenRgbServer
{
    internal sealed class Server
    {
        public readonly List<Device> Devices = CreateControllers();
        public bool Running = true;
    }

    // The server on OpenRGB's default port, where the program looks, runs from the start.
    private static readonly Dictionary<string, Server> Servers = new() { ["127.0.0.1:6742"] = new Server() };

    /// <summary>Starts a server with fresh controllers at ip:port, replacing one already running there.</summary>
    public static void Start(string ip, int port)
    {
        lock (Servers)
        {
            Stop(ip, port);
            Servers[$"{ip}:{port}"] = new Server();
        }
    }

    /// <summary>Stops the server at ip:port. Its connected clients fail on their next request.</summary>
    public static void Stop(string ip, int port)
    {
        lock (Servers)
        {
            if (Servers.Remove($"{ip}:{port}", out var s))
            {
                lock (s.Devices) s.Running = false;
            }
        }
    }

    internal static Server? Find(string ip, int port)
    {
        lock (Servers) return Servers.GetValueOrDefault($"{ip}:{port}");
    }

    // A mainboard with a fixed zone and an empty ARGB header, a RAM stick without vendor, and a
    // controller that offers no per-LED mode.
    private static List<Device> CreateControllers() =>
    [
        Controller("Mainboard", "Simulated Boards", ["Direct", "Static", "Breathing", "Rainbow", "Color Cycle"], 1,
            ("Onboard", 4, 4), ("ARGB Header 1", 0, 60)),
        Controller("RAM Stick", "", ["Direct", "Static", "Breathing", "Rainbow"], 3, ("DRAM", 8, 8)),
        Controller("Case Light", "Simulated Cases", ["Static", "Breathing"], 0, ("Front", 1, 1)),
    ];

    private static Device Controller(string name, string vendor, string[] modes, int activeMode,
        params (string Name, uint Count, uint Max)[] zones)
    {
        var d = new Device
        {
            Name = name,
            Vendor = vendor,
            Modes = modes.Select(m => new Mode { Name = m, Flags = m == "Direct" ? ModeFlags.HasPerLedColor : ModeFlags.None }).ToArray(),
            ActiveModeIndex = activeMode,
            Zones = zones.Select(z => new Zone { Name = z.Name, LedCount = z.Count, LedsMax = z.Max }).ToArray(),
        };
        d.Colors = new Color[d.Zones.Sum(z => z.LedCount)];
        NameLeds(d);
        return d;
    }

    internal static void NameLeds(Device d) =>
        d.Leds = d.Zones.SelectMany(z => Enumerable.Range(1, (int)z.LedCount).Select(i => new Led { Name = $"{z.Name} LED {i}" })).ToArray();
}

/// <summary>Client for one simulated server. Like the real client it is not thread-safe.</summary>
public sealed class OpenRgbClient : IDisposable
{
    private readonly string _ip;
    private readonly int _port;
    private SimulatedOpenRgbServer.Server? _server;
    private bool _disposed;

    public OpenRgbClient(string ip, int port, string name, bool autoConnect, int timeoutMs, int protocolVersion)
    {
        _ip = ip;
        _port = port;
        if (autoConnect)
        {
            Connect();
        }
    }

    public void Connect()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var loopback = string.Equals(_ip, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(_ip, out var address) && IPAddress.IsLoopback(address));
        _server = (loopback ? SimulatedOpenRgbServer.Find(_ip, _port) : null)
            ?? throw new SocketException((int)SocketError.ConnectionRefused);
    }

    public Device[] GetAllControllerData() => Request(ds => ds.Select(d => d.Copy()).ToArray());

    public int GetControllerCount() => Request(ds => ds.Count);

    public void ResizeZone(int device, int zone, int size) => Request(ds =>
    {
        var d = At(ds, device);
        var z = ZoneAt(d, zone);
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)size, z.LedsMax, nameof(size));
        var colors = d.Colors.ToList();
        var end = ZoneStart(d, zone) + (int)z.LedCount;
        if (size > z.LedCount)
        {
            colors.InsertRange(end, new Color[size - (int)z.LedCount]);
        }
        else
        {
            colors.RemoveRange(end - ((int)z.LedCount - size), (int)z.LedCount - size);
        }
        z.LedCount = (uint)size;
        d.Colors = colors.ToArray();
        SimulatedOpenRgbServer.NameLeds(d);
        return 0;
    });

    /// <summary>Switches the controller to its first per-LED mode; one without keeps its mode.</summary>
    public void SetCustomMode(int device) => Request(ds =>
    {
        var d = At(ds, device);
        var i = Array.FindIndex(d.Modes, m => m.Flags.HasFlag(ModeFlags.HasPerLedColor));
        if (i >= 0)
        {
            d.ActiveModeIndex = i;
        }
        return 0;
    });

    /// <summary>Sets the zone's LEDs from its first one; extra colours are dropped, missing ones keep their colour.</summary>
    public void UpdateZoneLeds(int device, int zone, Color[] colors) => Request(ds =>
    {
        ArgumentNullException.ThrowIfNull(colors);
        var d = At(ds, device);
        var z = ZoneAt(d, zone);
        Array.Copy(colors, 0, d.Colors, ZoneStart(d, zone), Math.Min(colors.Length, (int)z.LedCount));
        return 0;
    });

    /// <summary>Sets the device's LEDs from its first one; extra colours are dropped, missing ones keep their colour.</summary>
    public void UpdateLeds(int device, Color[] colors) => Request(ds =>
    {
        ArgumentNullException.ThrowIfNull(colors);
        var d = At(ds, device);
        Array.Copy(colors, d.Colors, Math.Min(colors.Length, d.Colors.Length));
        return 0;
    });

    public void UpdateMode(int device, int modeIndex) => Request(ds =>
    {
        var d = At(ds, device);
        ArgumentOutOfRangeException.ThrowIfNegative(modeIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(modeIndex, d.Modes.Length);
        d.ActiveModeIndex = modeIndex;
        return 0;
    });

    public void Dispose()
    {
        _disposed = true;
        _server = null;
    }

    private T Request<T>(Func<List<Device>, T> handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var s = _server ?? throw new InvalidOperationException("Client is not connected.");
        lock (s.Devices)
        {
            if (!s.Running)
            {
                throw new IOException("Connection to the OpenRGB server was lost.");
            }
            return handle(s.Devices);
        }
    }

    private static Device At(List<Device> devices, int index) =>
        index >= 0 && index < devices.Count ? devices[index] : throw new ArgumentOutOfRangeException(nameof(index));

    private static Zone ZoneAt(Device d, int index) =>
        index >= 0 && index < d.Zones.Length ? d.Zones[index] : throw new ArgumentOutOfRangeException(nameof(index));

    private static int ZoneStart(Device d, int zone) => d.Zones.Take(zone).Sum(z => (int)z.LedCount);
}
