/*
 * Runs detection against simulated back ends: a simulated OpenRGB server on a free loopback port
 * and LhmComputerHost's simulated machine. It also checks that providers without hardware report
 * themselves unavailable with a reason instead of failing. The server is stopped in a finally
 * block so a failing assertion does not leave it running on the port.
 */
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Cpu;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Lhm;
using LedProjekt.Hardware.Providers;
using OpenRGB.NET;

namespace LedProjekt.Tests.Hardware;

public class DetectionTests
{
    [Fact]
    public async Task Detector_MergesLedFanAndSensorProviders()
    {
        int port = TestHost.FreePort();
        SimulatedOpenRgbServer.Start("127.0.0.1", port);
        try
        {
            using var host = new LhmComputerHost();
            using var openRgb = new OpenRgbLedProvider("127.0.0.1", port, "Auralis");
            using var aura = new AsusAuraDirectLedProvider();
            // The LED providers are queried together, while fans and sensors each come from an LHM
            // provider sharing one host.
            var detector = new CapabilityDetector(
                [openRgb, aura, new UnknownHidLedProvider()], [new LhmFanProvider(host)], [new LhmSensorProvider(host)]);

            var matrix = await detector.RunAsync();

            // OpenRGB ids use device:zone for the multi-zone board and the bare device index for
            // the other devices.
            Assert.Equal(["0:0", "0:1", "1", "2"], matrix.Leds.Where(d => d.ProviderId == OpenRgbLedProvider.Id).Select(d => d.Id));
            Assert.Equal(["/lpc/simio/control/0", "/lpc/simio/control/1", "/lpc/simio/control/2"], matrix.Fans.Select(f => f.Id));
            Assert.True(matrix.HasWritableFans);
            Assert.Equal(13, matrix.Sensors.Count);
            // FirstMatrixAsync completes with the very matrix from the first run.
            Assert.Same(matrix, await detector.FirstMatrixAsync);
        }
        finally
        {
            SimulatedOpenRgbServer.Stop("127.0.0.1", port);
        }
    }

    [Fact]
    public async Task Ccd_WithoutWindowsCountersReportsItsReason()
    {
        using var monitor = new CcdMonitor();

        // Without the counters the monitor is unavailable, yet Sample still returns an empty
        // snapshot whose activity reason repeats UnavailableReason.
        Assert.False(await monitor.IsAvailableAsync(default));
        var snapshot = monitor.Sample();

        Assert.Empty(snapshot.Ccds);
        Assert.False(string.IsNullOrWhiteSpace(monitor.UnavailableReason));
        Assert.Equal(monitor.UnavailableReason, snapshot.Activity.Reason);
    }

    [Fact]
    public async Task AuraDirect_WithoutBoardIsUnavailableAndRefusesWrites()
    {
        // EnumerationEnabled is on so the provider looks for a board. With none present it reports
        // unavailable, records why in LastInitError and lists no devices.
        using var aura = new AsusAuraDirectLedProvider { EnumerationEnabled = true };

        Assert.False(await aura.IsAvailableAsync(default));
        Assert.StartsWith("No ASUS Aura mainboard HID device found", aura.LastInitError);
        Assert.Empty(await aura.EnumerateDevicesAsync(default));
        var header = new LedDevice("asus-mb:0", "Header", "ASUS", 10, AsusAuraDirectLedProvider.Id);
        // Writes to a device of this provider throw InvalidOperationException when no board was
        // found.
        await Assert.ThrowsAsync<InvalidOperationException>(() => aura.SetSolidColorAsync(header, RgbColor.White, default));
    }

    [Fact]
    public async Task UnknownHid_WritesAreNotSupported()
    {
        var device = new LedDevice("hid:1532:0084", "Mouse", "Razer", 0, UnknownHidLedProvider.Id);

        var ex = await Assert.ThrowsAsync<NotSupportedException>(() =>
            new UnknownHidLedProvider().SetSolidColorAsync(device, RgbColor.White, default));
        // The error names the device in quotes.
        Assert.Contains("'Mouse'", ex.Message);
    }
}
