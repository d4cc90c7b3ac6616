/*
 * Checks LedController as the App wires it, writing through OpenRgbLedProvider to the simulated
 * OpenRGB server. Each test changes one or more discovered LED devices and reads the colours and
 * active mode back from the server devices. The controller's own per-device state (mode, effect
 * id, speed, brightness) is checked alongside, so each command is seen both at the hardware and in
 * what the controller reports. Devices are accepted only from the latest discovery, as the
 * outdated-discovery test shows.
 */
using LedProjekt.App.FxControl;
using LedProjekt.App.Services;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Effects;
using OpenRGB.NET;

namespace LedProjekt.Tests.App;

/// <summary>
/// The LED controller as the App builds it (EffectRunner with the App's resolver) over
/// OpenRgbLedProvider and the simulated OpenRGB server, after one discovery.
/// </summary>
public sealed class LedControllerTests : IAsyncLifetime
{
    private readonly TestHost _host = new();
    /// <summary>
    /// Filled once in InitializeAsync from the host's discovery. Ram and the other lookups read
    /// from it.
    /// </summary>
    private IReadOnlyList<LedDevice> _leds = [];

    private LedController Controller => _host.Effects.Controller;
    /// <summary>The RAM stick: controller 1 of the simulated server, one device of 8 LEDs.</summary>
    private LedDevice Ram => _leds.Single(d => d.Id == "1");
    private Device RamOnServer() => _host.OpenRgbDevices()[1];

    public async Task InitializeAsync() => _leds = (await _host.DiscoverAsync()).Leds;

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    [Fact]
    public async Task StaticColourThenOff_ReachEveryLed()
    {
        await Controller.SetStaticAsync(Ram, new RgbColor(255, 128, 0), brightness: 0.5);

        // Brightness 0.5 scales each channel: 255 × 0.5 = 127.5 shows as 128, 128 × 0.5 = 64, and
        // 0 stays 0.
        Assert.Equal(Enumerable.Repeat(new Color(128, 64, 0), 8), RamOnServer().Colors);
        Assert.Equal("static", Controller.GetState(Ram)!.Mode);

        await Controller.SetOffAsync(Ram);

        Assert.Equal(Enumerable.Repeat(new Color(0, 0, 0), 8), RamOnServer().Colors);
        Assert.Equal("off", Controller.GetState(Ram)!.Mode);
    }

    [Fact]
    public async Task HardwareMode_IsSetByName_HoldsBesideASiblingZonesEffect_AndTheNextColourTakesTheDeviceBack()
    {
        LedDevice onboard = _leds.Single(d => d.Id == "0:0"), argb = _leds.Single(d => d.Id == "0:1");
        // One colour-cycle effect starts on both zones of controller 0 before the hardware mode is
        // set on one of them.
        await Controller.StartEffectAsync([onboard, argb], EffectRegistry.Find("colorcycle")!,
            new EffectContext(new RgbColor(255, 255, 255), 2, 1, null));

        // As the LEDs screen sets it (ApplyDeviceModeCommand), on one zone while the effect runs on both.
        await Controller.WriteHardwareAsync([argb],
            () => _host.OpenRgb.SetEffectModeAsync(argb, "Color Cycle", CancellationToken.None),
            "hardware", includeSiblingZones: true, effectId: "Color Cycle", context: null);
        // The delay gives the effect loop time to write further frames, so the checks below show
        // that nothing overwrites the hardware mode.
        await Task.Delay(400);

        var device = _host.OpenRgbDevices()[0];
        Assert.Equal("Color Cycle", device.Modes[device.ActiveModeIndex].Name);
        Assert.Equal(("hardware", "Color Cycle"), (Controller.GetState(argb)!.Mode, Controller.GetState(argb)!.EffectId));
        // includeSiblingZones puts the other zone into hardware mode as well, and the software
        // effect no longer runs.
        Assert.Equal("hardware", Controller.GetState(onboard)!.Mode);
        Assert.False(Controller.IsRunning);

        // A colour on the zone switches the server device back to its Direct mode.
        await Controller.UpdateColorAsync(argb, new RgbColor(0, 0, 255));

        device = _host.OpenRgbDevices()[0];
        Assert.Equal("Direct", device.Modes[device.ActiveModeIndex].Name);
        // The test reads the LEDs from index 4 onward as the argb zone.
        Assert.All(device.Colors.Skip(4), c => Assert.Equal(new Color(0, 0, 255), c));
        Assert.Equal("static", Controller.GetState(argb)!.Mode);
    }

    [Fact]
    public async Task Effect_FramesReachTheDevice_ParametersApply_AndStopHoldsTheLastColour()
    {
        await Controller.StartEffectAsync([Ram], EffectRegistry.Find("colorcycle")!,
            new EffectContext(new RgbColor(255, 255, 255), 2, 1, null));

        var seen = new HashSet<Color>();
        // HashSet.Add is true only for a colour not seen before, so polling ends on the third
        // distinct frame. A frozen effect never gets there.
        Assert.True(await TestHost.WaitUntilAsync(() => seen.Add(RamOnServer().Colors[0]) && seen.Count >= 3));
        Assert.True(Controller.IsRunning);

        // Speed is clamped to 5; the new brightness shows at once.
        await Controller.UpdateParametersAsync(Ram, speed: 9, brightness: 0.2);

        var state = Controller.GetState(Ram)!;
        Assert.Equal(("effect", "colorcycle", 5.0, 0.2), (state.Mode, state.EffectId, state.Speed, state.Brightness));
        // At brightness 0.2 no channel may exceed 255 × 0.2 = 51. The lower bound of 1 rules out a
        // black frame.
        Assert.All(RamOnServer().Colors, c => Assert.InRange(Math.Max(c.R, Math.Max(c.G, c.B)), 1, 51));

        await Controller.StopAsync();

        Assert.False(Controller.IsRunning);
        // The colours are compared again after 250 ms to show that no more frames are written
        // after the stop.
        Assert.Equal("paused", Controller.GetState(Ram)!.Mode);
        var held = RamOnServer().Colors;
        await Task.Delay(250);
        Assert.Equal(held, RamOnServer().Colors);
    }

    [Fact]
    public async Task DeviceFromAnOutdatedDiscovery_IsRefused_AndNothingChanges()
    {
        var stale = Ram;
        // A second discovery makes the first one outdated, and Ram was taken from the first.
        var fresh = (await _host.DiscoverAsync()).Leds.Single(d => d.Id == "0:0");

        // Mixing a fresh device with a stale one fails the whole call, so the fresh device gets no
        // state either.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Controller.StartEffectAsync([fresh, stale], EffectRegistry.Find("rainbow")!, EffectContext.Default));

        Assert.Equal("LED-Gerät stammt aus einer veralteten Erkennung. Bitte das Gerät erneut auswählen.", ex.Message);
        Assert.Null(Controller.GetState(fresh));
        Assert.False(Controller.IsRunning);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Controller.SetStaticAsync(stale, new RgbColor(255, 0, 0)));
        // The RAM stick is still black, so no write reached the server.
        Assert.All(RamOnServer().Colors, c => Assert.Equal(new Color(0, 0, 0), c));
    }

    /// <summary>
    /// Without WASAPI the music effect shows the dimmed (8 %) base colour; without GDI the
    /// screen average stays black. Either way the effect runs instead of failing the controller.
    /// </summary>
    [Theory]
    [InlineData("audio-pulse", 16)]
    [InlineData("ambilight", 0)]
    public async Task WindowsOnlyEffect_RunsOnItsUnavailablePathOffWindows(string id, byte red)
    {
        // On Windows the test ends at once and checks nothing.
        if (OperatingSystem.IsWindows()) return; // there the real capture runs
        await Controller.SetStaticAsync(Ram, new RgbColor(200, 0, 0));

        await Controller.StartEffectAsync([Ram], HostEffectCatalog.Find(id)!,
            new EffectContext(new RgbColor(200, 0, 0), 1, 1, null));

        // audio-pulse shows the red base colour at 8 %, and 200 × 0.08 = 16. ambilight's black
        // screen average gives 0.
        Assert.True(await TestHost.WaitUntilAsync(() => RamOnServer().Colors.All(c => c == new Color(red, 0, 0))));
        Assert.Equal(("effect", id), (Controller.GetState(Ram)!.Mode, Controller.GetState(Ram)!.EffectId));
    }
}
