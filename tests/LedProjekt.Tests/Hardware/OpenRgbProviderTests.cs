/*
 * Drives OpenRgbLedProvider against a simulated OpenRGB server and verifies each write by reading
 * the server's state through a second, independent client. The simulated server holds a mainboard
 * with a 4-LED onboard zone and an ARGB header, an 8-LED RAM stick and a single-LED case light.
 * The tests cover zone sizing, per-zone solid colours in Direct mode, effect modes chosen by name,
 * and behaviour when the server goes away or is started again.
 */
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Providers;
using OpenRGB.NET;

namespace LedProjekt.Tests.Hardware;

/// <summary>Each test gets its own simulated server on its own free port.</summary>
public sealed class OpenRgbProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own port, server and
    /// provider, and Dispose tears them down.
    /// </summary>
    private readonly int _port = TestHost.FreePort();
    private readonly OpenRgbLedProvider _provider;

    public OpenRgbProviderTests()
    {
        SimulatedOpenRgbServer.Start("127.0.0.1", _port);
        _provider = new OpenRgbLedProvider("127.0.0.1", _port, "Auralis");
    }

    public void Dispose()
    {
        _provider.Dispose();
        SimulatedOpenRgbServer.Stop("127.0.0.1", _port);
    }

    /// <summary>
    /// Uses a separate client under its own name, so assertions see what the server holds rather
    /// than what the provider last sent.
    /// </summary>
    private Device ReadBack(int index)
    {
        using var client = new OpenRgbClient("127.0.0.1", _port, "test", true, 1000, 4);
        return client.GetAllControllerData()[index];
    }

    /// <summary>
    /// Returns the name of the mode the server reports as active.
    /// </summary>
    private static string ActiveMode(Device d) => d.Modes[d.ActiveModeIndex].Name;

    [Fact]
    public async Task Enumerate_ListsActiveZonesAfterSizingTheEmptyOne()
    {
        var devices = await _provider.EnumerateDevicesAsync(default);

        Assert.Equal(
        [
            new LedDevice("0:0", "Mainboard — Onboard", "Simulated Boards", 4, "openrgb", true),
            new LedDevice("0:1", "Mainboard — ARGB Header 1", "Simulated Boards", 60, "openrgb", true),
            new LedDevice("1", "RAM Stick", "RAM Stick", 8, "openrgb", true),
            new LedDevice("2", "Case Light", "Simulated Cases", 1, "openrgb", false),
        ], devices);
        // The header zone was sized to 60 LEDs during enumeration, and the server keeps that size.
        Assert.Equal(60u, ReadBack(0).Zones[1].LedCount);
    }

    [Fact]
    public async Task SolidColor_FillsOnlyTheTargetZoneInPerLedMode()
    {
        var header = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "0:1");

        await _provider.SetSolidColorAsync(header, new RgbColor(255, 64, 0), default);

        var board = ReadBack(0);
        Assert.Equal("Direct", ActiveMode(board));
        // Board colours form one array: the first 4 belong to the onboard zone, which stays unset,
        // and the rest to the header.
        Assert.All(board.Colors[4..], c => Assert.Equal(new Color(255, 64, 0), c));
        Assert.All(board.Colors[..4], c => Assert.Equal(default, c));
    }

    [Fact]
    public async Task EffectMode_IsSelectedByName()
    {
        var ram = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "1");

        await _provider.SetEffectModeAsync(ram, "breathing", default);

        // The name matches regardless of case: "breathing" selects "Breathing".
        Assert.Equal("Breathing", ActiveMode(ReadBack(1)));
    }

    [Fact]
    public async Task EffectMode_NextSolidWriteReturnsTheWholeDeviceToPerLedMode()
    {
        var ram = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "1");
        await _provider.SetSolidColorAsync(ram, new RgbColor(1, 2, 3), default);
        await _provider.SetEffectModeAsync(ram, "Rainbow", default);

        // After an effect mode, a solid write switches the whole stick back to Direct and paints
        // all 8 LEDs.
        await _provider.SetSolidColorAsync(ram, new RgbColor(0, 128, 255), default);

        var stick = ReadBack(1);
        Assert.Equal("Direct", ActiveMode(stick));
        Assert.Equal(Enumerable.Repeat(new Color(0, 128, 255), 8), stick.Colors);
    }

    [Fact]
    public async Task EffectMode_UnknownNameFailsListingTheModes()
    {
        var ram = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "1");

        var ex = await Assert.ThrowsAsync<ArgumentException>(() => _provider.SetEffectModeAsync(ram, "Strobe", default));

        // The error lists the device's modes, and the stick keeps Rainbow, the mode it has on a
        // newly started server.
        Assert.Contains("Direct, Static, Breathing, Rainbow", ex.Message);
        Assert.Equal("Rainbow", ActiveMode(ReadBack(1)));
    }

    [Fact]
    public async Task Offline_ServerIsUnavailableAndDetectorSkipsIt()
    {
        // Nothing listens on this newly picked port.
        using var offline = new OpenRgbLedProvider("127.0.0.1", TestHost.FreePort(), "Auralis");

        Assert.False(await offline.IsAvailableAsync(default));
        // The detector leaves out providers that report unavailable, so no LEDs appear.
        Assert.Empty((await new CapabilityDetector([offline], [], []).RunAsync()).Leds);
    }

    [Fact]
    public async Task Offline_WriteAfterServerStopFails()
    {
        var ram = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "1");
        SimulatedOpenRgbServer.Stop("127.0.0.1", _port);

        // The retries reconnect, and the stopped server refuses them.
        await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => _provider.SetSolidColorAsync(ram, new RgbColor(9, 9, 9), default));
    }

    [Fact]
    public async Task Offline_WriteAfterServerRestartReconnects()
    {
        var ram = (await _provider.EnumerateDevicesAsync(default)).Single(d => d.Id == "1");
        // The server is started again on the port the provider already used, before the write.
        SimulatedOpenRgbServer.Start("127.0.0.1", _port);

        await _provider.SetSolidColorAsync(ram, new RgbColor(9, 9, 9), default);

        // All 8 stick LEDs read back the new colour, so the write reached the server.
        Assert.Equal(Enumerable.Repeat(new Color(9, 9, 9), 8), ReadBack(1).Colors);
    }
}
