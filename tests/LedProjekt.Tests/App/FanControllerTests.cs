/*
 * Tests the fan controller over simulated LibreHardwareMonitor hardware. Temperatures are set on
 * simulated sensors, the controller's loop turns them into a duty, and the duty is read back from
 * the header's control sensor. Most tests use an identity curve with no smoothing, so a reading of
 * 70 must show up as 70 % on the control. They poll with DutyBecomes because the loop writes on
 * its own ticks. Other tests cover the hand-back to firmware duty, the fan-test hold, saved
 * profiles and presets, and, in a separate class, the slow calibration run.
 */
using LedProjekt.App.FanControl;
using LedProjekt.App.Settings;
using LedProjekt.Core.Capability;
using LedProjekt.Core.FanCurves;
using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Tests.App;

/// <summary>
/// The fan controller as App.OnStartup joins it, over the simulated machine: each test sets the
/// temperatures and reads the duty back from the header's control.
/// </summary>
public sealed class FanControllerTests : IAsyncLifetime
{
    /// <summary>
    /// Fan0 to Fan2 are the three control headers of the simulated chip. The calibration class
    /// reuses Fan2 and the static Sensor helper.
    /// </summary>
    internal const string Fan0 = "/lpc/simio/control/0", Fan1 = "/lpc/simio/control/1", Fan2 = "/lpc/simio/control/2";
    private const string CpuTemp = "/amdcpu/0/temperature/0";
    // Duty = temperature, without smoothing, so the control shows the temperature the curve saw.
    private static readonly FanCurve Identity = new([new CurvePoint(0, 0), new CurvePoint(100, 100)]);
    private static readonly FanTuning Direct = new(TempSmoothingSeconds: 0);

    private readonly TestHost _host = new();
    private FanController Fans => _host.Fans;

    public Task InitializeAsync()
    {
        // The 200 ms tick is also the floor that ProfilesAndPresets_AreSavedAndLoadedBack checks.
        // TestDuty_IsHeldOverTheLoopUntilReleased counts its three ticks from it.
        Fans.SetTickInterval(200);
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    /// <summary>
    /// Flattens each hardware node together with its sub-hardware, parent first, and picks the one
    /// sensor whose identifier string matches. Single throws if the id is missing or repeated. The
    /// query runs through the host's Lhm.Read, and the cast gives tests a settable Value.
    /// </summary>
    internal static SimulatedSensor Sensor(TestHost host, string id) => (SimulatedSensor)host.Lhm.Read(c =>
        c.Hardware.SelectMany(h => h.SubHardware.Prepend(h)).SelectMany(h => h.Sensors).Single(s => s.Identifier.ToString() == id));

    private SimulatedSensor Sensor(string id) => Sensor(_host, id);
    /// <summary>
    /// A fan's duty is the Value of its control sensor, so the fan id doubles as a sensor id.
    /// </summary>
    private float? Duty(string fanId) => Sensor(fanId).Value;
    /// <summary>
    /// Polls until the control shows exactly this duty. With the identity curve, whole temperatures
    /// give whole duties, so exact comparison fits.
    /// </summary>
    private Task<bool> DutyBecomes(string fanId, float duty) => TestHost.WaitUntilAsync(() => Duty(fanId) == duty);
    private static FanProfile CurveOn(string fanId, string sensorId) => new(fanId, FanMode.Auto, Identity, sensorId, Tuning: Direct);
    private static FanProfile Fixed(string fanId, FanMode mode, double percent = 50) => new(fanId, mode, FanCurve.Default, null, percent);

    [Fact]
    public async Task Curve_DrivesTheDutyAndFollowsTheTemperature()
    {
        Sensor(CpuTemp).Value = 50;
        Fans.UpdateProfile(CurveOn(Fan0, CpuTemp));
        Fans.Start();
        Assert.True(await DutyBecomes(Fan0, 50));

        Sensor(CpuTemp).Value = 70;

        // Once the control shows 70 %, the snapshot row is checked too. Its 1050 rpm is 70 × 15,
        // the simulated fan's 15 rpm per percent.
        Assert.True(await DutyBecomes(Fan0, 70));
        // The live row: mode, applied and target percent, source temperature and the RPM that follows the duty.
        Assert.True(await TestHost.WaitUntilAsync(() => Fans.SnapshotStates().Single() is
            { AppliedMode: FanMode.Auto, AppliedPercent: 70, TargetPercent: 70, SourceTempC: 70, CurrentRpm: 1050 }));
    }

    [Fact]
    public async Task TargetTemp_SpeedsUpWhileHotAndEasesOffWhenCool()
    {
        Sensor(CpuTemp).Value = 80;
        // The target is 60 °C and the CPU reads 80 °C. The reading is above target, so the duty
        // must rise from its starting value.
        Fans.UpdateProfile(new FanProfile(Fan0, FanMode.TargetTemp, FanCurve.Default, CpuTemp, Tuning: Direct, TargetTempC: 60));
        Fans.Start();
        Assert.True(await TestHost.WaitUntilAsync(() => Duty(Fan0) > 60)); // climbs from its 40 % start

        // The reading is now 20 °C below target. The test only asks for a fall below 55, not for a
        // particular value.
        Sensor(CpuTemp).Value = 40;

        Assert.True(await TestHost.WaitUntilAsync(() => Duty(Fan0) < 55));
    }

    [Theory]
    [InlineData(FanMode.Manual, 65f)]
    [InlineData(FanMode.Off, 0f)]
    public async Task FixedModes_WriteTheirDuty(FanMode mode, float expected)
    {
        // Off ignores the 65 passed here and writes 0, while Manual writes 65 as given.
        Fans.UpdateProfile(Fixed(Fan0, mode, 65));
        Fans.Start();

        Assert.True(await DutyBecomes(Fan0, expected));
    }

    [Fact]
    public async Task BiosDefault_HandsTheFanBackToTheFirmware()
    {
        Fans.UpdateProfile(Fixed(Fan0, FanMode.Manual, 80));
        Fans.Start();
        Assert.True(await DutyBecomes(Fan0, 80));

        // Only the mode changes. The rest of the stored profile is carried over through the
        // record's with-copy.
        Fans.UpdateProfile(Fans.GetProfile(Fan0) with { Mode = FanMode.BiosDefault });

        // A control reading of FirmwareDuty is how the simulation shows that the fan is back under
        // firmware control.
        Assert.True(await DutyBecomes(Fan0, SimulatedControl.FirmwareDuty));
        Assert.True(await TestHost.WaitUntilAsync(() => Fans.SnapshotStates().Single().AppliedMode == FanMode.BiosDefault));
    }

    [Fact]
    public async Task UnreadableSource_FailsSafeToTheFirmware()
    {
        Sensor(CpuTemp).Value = 70;
        Fans.UpdateProfile(CurveOn(Fan0, CpuTemp));
        Fans.Start();
        Assert.True(await DutyBecomes(Fan0, 70));

        Sensor(CpuTemp).Value = null; // the reading drops out of the snapshot

        // A lost source reading must not leave the last duty in place. The fan goes back to
        // firmware control instead.
        Assert.True(await DutyBecomes(Fan0, SimulatedControl.FirmwareDuty));
    }

    [Fact]
    public async Task VirtualSensorAndAdaptiveMaximum_DriveTheirFans()
    {
        Sensor("/amdcpu/0/temperature/1").Value = 50;
        Sensor("/amdcpu/0/temperature/2").Value = 60;
        Sensor(CpuTemp).Value = 140;                   // implausible: the adaptive maximum skips it
        Sensor("/ram/temperature/0").Value = 90;       // not a CPU, GPU or board sensor
        Sensor("/gpu-nvidia/0/temperature/0").Value = 72;
        // The virtual sensor averages the two CCD readings and adds an offset of 5.
        var ccds = new VirtualSensorDef(VirtualSensorDef.NewId(), "CCDs", VirtualSensorOp.Average,
            ["/amdcpu/0/temperature/1", "/amdcpu/0/temperature/2"], 5);
        Fans.SetVirtualSensors([ccds]);
        Fans.UpdateProfile(CurveOn(Fan0, ccds.Id));
        // Fan1 follows the adaptive maximum. With the 140 reading skipped and the RAM sensor not
        // counted, the expected 72 is the GPU reading, which is above the CCD values of 50 and 60.
        Fans.UpdateProfile(CurveOn(Fan1, FanController.AdaptiveSensorId));

        Fans.Start();

        Assert.True(await DutyBecomes(Fan0, 60)); // (50 + 60) / 2 + 5
        Assert.True(await DutyBecomes(Fan1, 72));
    }

    [Fact]
    public async Task TestDuty_IsHeldOverTheLoopUntilReleased()
    {
        Fans.UpdateProfile(Fixed(Fan0, FanMode.Manual, 30));
        Fans.UpdateProfile(Fixed(Fan1, FanMode.Manual, 30));
        Fans.Start();
        Assert.True(await DutyBecomes(Fan1, 30));

        // Both fan tests start together, so holding one fan must not undo the hold on the other.
        await Task.WhenAll(Fans.StartFanTestAsync(Fan0), Fans.StartFanTestAsync(Fan1));
        await Task.Delay(600); // three ticks in which the loop would write 30 %
        Assert.Equal((100f, 100f), (Duty(Fan0), Duty(Fan1)));

        // Releasing Fan0 must leave Fan1's 100 % test hold untouched.
        await Fans.StopFanTestAsync(Fan0);

        Assert.False(Fans.IsFanTesting(Fan0));
        Assert.True(await DutyBecomes(Fan0, 30)); // the running loop takes it back
        Assert.Equal(100f, Duty(Fan1));
    }

    [Fact]
    public async Task SwitchingOff_HandsEveryFanBackToTheFirmware()
    {
        Fans.UpdateProfile(Fixed(Fan0, FanMode.Manual, 70));
        Fans.UpdateProfile(Fixed(Fan1, FanMode.Off));
        // Enabling the controller starts its loop without a separate Start call. Fan2 has no
        // profile and is only held by its fan test.
        Fans.SetControllerEnabled(true);
        await Fans.StartFanTestAsync(Fan2);
        Assert.True(await DutyBecomes(Fan0, 70) && await DutyBecomes(Fan1, 0));

        // Turning the controller off must release all three headers, including Fan2 while its test
        // hold is active, and must stop the loop.
        Fans.SetControllerEnabled(false);

        Assert.True(await TestHost.WaitUntilAsync(() =>
            new[] { Fan0, Fan1, Fan2 }.All(f => Duty(f) == SimulatedControl.FirmwareDuty)));
        Assert.False(Fans.IsRunning);
    }

    [Fact]
    public async Task ProfilesAndPresets_AreSavedAndLoadedBack()
    {
        // Most fields are set here, including the label, tuning, target temperature and RPM-curve
        // flag, so any field dropped on save fails the comparison below.
        var profile = new FanProfile(Fan0, FanMode.TargetTemp, FanCurve.Silent, CpuTemp, 35, "Radiator", FanTuning.Silent, 68, UseRpmCurve: true);
        Fans.UpdateProfile(profile);
        Fans.SetTickInterval(50); // below the 200 ms floor
        Fans.SetControllerEnabled(true);
        var presets = new FanPresetStore(_host.Folder);
        // The name is saved trimmed, so it is listed and loaded back as Leise.
        presets.Save(" Leise ", Fans.Profiles);

        // A second controller over the same provider, sensors and profile file plays the part of a
        // restart. It must read back what the first controller wrote.
        await using var restarted = new FanController(_host.FanProvider, _host.Sensors,
            new FanProfileStore(Path.Combine(_host.Folder, "fan-profiles.json")));
        var preset = presets.Load("Leise")!;

        // The 50 ms request was stored as 200, both in the profile file and in the preset.
        Assert.Equal((true, 200), (restarted.Profiles.ControllerEnabled, restarted.Profiles.TickIntervalMs));
        Assert.Equal(["Leise"], presets.ListNames());
        Assert.Equal(200, preset.TickIntervalMs);
        foreach (var loaded in new[] { restarted.GetProfile(Fan0), preset.Profiles[Fan0] })
        {
            // The loaded curve is swapped into the expected record so that the equality covers
            // every other field. The curve itself is compared by its points on the next line.
            Assert.Equal(profile with { Curve = loaded.Curve }, loaded);
            Assert.Equal(FanCurve.Silent.Points, loaded.Curve!.Points);
        }
        Assert.True(presets.Delete("Leise"));
        Assert.Null(presets.Load("Leise"));
    }

    [Fact]
    public void Presets_AnUnreadableFileIsNotOverwritten()
    {
        var presets = new FanPresetStore(_host.Folder);
        // The JSON is truncated and can't be parsed as presets. Saving and deleting must therefore
        // refuse rather than replace the file.
        const string damaged = "{ \"presets\": { \"Leise\": ";
        File.WriteAllText(presets.FilePath, damaged);

        Assert.False(presets.Save("Laut", Fans.Profiles));
        Assert.False(presets.Delete("Leise"));

        Assert.Empty(presets.ListNames());
        // The damaged file's text is left exactly as written.
        Assert.Equal(damaged, File.ReadAllText(presets.FilePath));
    }
}

/// <summary>
/// Calibration waits on the controller's fixed one-second steps (about 31 s in all), so it has a
/// class of its own and runs beside the other tests.
/// </summary>
public sealed class FanCalibrationTests : IAsyncLifetime
{
    private readonly TestHost _host = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    [Fact]
    public async Task Calibration_MeasuresTheFan_SavesItAndHandsTheFanBack()
    {
        const string Fan = FanControllerTests.Fan2;

        var calibration = await _host.Fans.CalibrateFanAsync(Fan);

        // The stand-in turns 15 rpm per percent, so it already spins at the first 5 % step.
        Assert.Equal(5, calibration.MinStartPercent);
        // Points come every 20 %, from 20 × 15 = 300 rpm up to 100 × 15 = 1500 rpm, and 0 % reads
        // 0.
        Assert.Equal([(0, 0), (20, 300), (40, 600), (60, 900), (80, 1200), (100, 1500)],
            calibration.Points.Select(p => (p.DutyPercent, p.Rpm)));
        // After the sweep, the header is back at firmware duty.
        Assert.Equal(SimulatedControl.FirmwareDuty, FanControllerTests.Sensor(_host, Fan).Value);

        // A later edit carries no calibration; the stored one is kept, in the file as well.
        _host.Fans.UpdateProfile(new FanProfile(Fan, FanMode.Manual, FanCurve.Default, null));
        // A new store reads the file itself, so the check covers what reached disk and not only
        // the controller's memory.
        var saved = new FanProfileStore(Path.Combine(_host.Folder, "fan-profiles.json")).Load().Profiles[Fan];
        // 1500 is the top calibration point above. It is kept even though the new profile passed
        // no calibration.
        Assert.Equal(1500, saved.Calibration?.MaxRpm);
    }
}
