/*
 * Tests the LibreHardwareMonitor-based sensor and fan providers on LhmComputerHost's simulated
 * machine, setting simulated sensor values directly and reading them back through the providers.
 * Ids are LHM identifier paths: control paths are fan duty outputs and fan paths are RPM readings.
 * Each test builds its own host so writes do not carry over between tests.
 */
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Lhm;
using LedProjekt.Hardware.Providers;
using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Tests.Hardware;

public class LhmProviderTests
{
    private const string CpuLoad = "/amdcpu/0/load/0";
    private const string Header1 = "/lpc/simio/control/1";

    /// <summary>
    /// Walks each hardware item and its sub-hardware inside host.Read, with Prepend keeping the
    /// parent, to the one sensor with this identifier. Single throws if none or several match.
    /// </summary>
    private static ISensor Find(LhmComputerHost host, string id) => host.Read(c =>
        c.Hardware.SelectMany(h => h.SubHardware.Prepend(h)).SelectMany(h => h.Sensors).Single(s => s.Identifier.ToString() == id));

    [Fact]
    public async Task Sensors_EnumerateAndSnapshotCarryTheReading()
    {
        using var host = new LhmComputerHost();
        var sensors = new LhmSensorProvider(host);
        ((SimulatedSensor)Find(host, CpuLoad)).Value = 73.5f;

        var channels = await sensors.EnumerateSensorsAsync(default);
        var values = (await sensors.GetSnapshotAsync(default)).Values;

        var load = Assert.Single(channels, c => c.Id == CpuLoad);
        // The load sensor comes out as Usage in %, named after the hardware and the sensor, with
        // the value set above.
        Assert.Equal(("Simulated CPU — CPU Total", SensorKind.Usage, "%", 73.5), (load.Name, load.Kind, load.Unit, load.CurrentValue));
        Assert.Equal(73.5, values[CpuLoad]);
        Assert.Equal(600, values["/lpc/simio/fan/0"]); // refreshed RPM from the board's SuperIO sub-hardware
    }

    [Fact]
    public async Task Sensors_LeaveOutStaticRegistersControlsAndMissingReadings()
    {
        using var host = new LhmComputerHost();
        // Adds a Tj Max register and blanks the package power reading before the provider is
        // built.
        host.GetComputer().Hardware.Add(new SimulatedHardware("Extra", HardwareType.Cpu,
            [new SimulatedSensor("CPU Package Tj Max", SensorType.Temperature, 95f, "extra", "tjmax")]));
        ((SimulatedSensor)Find(host, "/amdcpu/0/power/0")).Value = null;
        var sensors = new LhmSensorProvider(host);

        var channels = await sensors.EnumerateSensorsAsync(default);
        var values = (await sensors.GetSnapshotAsync(default)).Values;

        // Neither the static Tj Max register nor the control outputs appear, either as channels or
        // in the snapshot.
        Assert.DoesNotContain(channels, c => c.Id == "/extra/tjmax" || c.Id.Contains("/control/"));
        Assert.DoesNotContain(values.Keys, k => k == "/extra/tjmax" || k.Contains("/control/"));
        // A sensor with no reading is still listed, with a null value, but is left out of the
        // snapshot values.
        Assert.Null(Assert.Single(channels, c => c.Id == "/amdcpu/0/power/0").CurrentValue);
        Assert.False(values.ContainsKey("/amdcpu/0/power/0"));
    }

    [Fact]
    public async Task Fan_PwmWriteReadsBackAsDutyAndRpm_ThenFirmwareTakesOver()
    {
        using var host = new LhmComputerHost();
        var fans = new LhmFanProvider(host);
        var fan = (await fans.EnumerateFansAsync(default)).Single(f => f.Id == Header1);
        // Header 1 is writable and spins at 600 RPM under firmware control.
        Assert.Equal((true, 600), (fan.IsWritable, fan.CurrentRpm));

        await fans.SetFanPwmAsync(fan, 70, default);
        // The duty lands on the control sensor as 70, and the simulated fan answers with 1050 RPM.
        Assert.Equal(70f, Find(host, Header1).Value);
        Assert.Equal(1050, await RpmAfterNextRefresh(fans));

        await fans.SetFanAutoAsync(fan, default);
        // Returning to auto restores the firmware duty and the 600 RPM baseline.
        Assert.Equal(SimulatedControl.FirmwareDuty, Find(host, Header1).Value);
        Assert.Equal(600, await RpmAfterNextRefresh(fans));
    }

    private static async Task<int?> RpmAfterNextRefresh(LhmFanProvider fans)
    {
        await Task.Delay(200); // the host skips refreshes within 150 ms of the last one
        return (await fans.EnumerateFansAsync(default)).Single(f => f.Id == Header1).CurrentRpm;
    }

    [Fact]
    public async Task Fan_PwmAboveRangeIsClamped()
    {
        using var host = new LhmComputerHost();
        var fans = new LhmFanProvider(host);
        var fan = (await fans.EnumerateFansAsync(default))[0];

        await fans.SetFanPwmAsync(fan, 150, default);

        // A 150 % request is written as 100.
        Assert.Equal(100f, Find(host, fan.Id).Value);
    }

    [Fact]
    public async Task Fan_WriteToAnRpmSensorIdIsRejected()
    {
        using var host = new LhmComputerHost();
        var fans = new LhmFanProvider(host);
        // This channel is built with an RPM sensor's id rather than a control id.
        var rpmOnly = new FanChannel("/lpc/simio/fan/0", "Fan", true, null, LhmFanProvider.Id);

        await Assert.ThrowsAsync<InvalidOperationException>(() => fans.SetFanPwmAsync(rpmOnly, 50, default));
        // The rejected write leaves control 0 at its firmware duty.
        Assert.Equal(SimulatedControl.FirmwareDuty, Find(host, "/lpc/simio/control/0").Value);
    }
}
