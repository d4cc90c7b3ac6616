/*
 * Covers the named presets and fan data records. Pill names resolve to a mode, curve and tuning,
 * and AIO labels are classified into pump, radiator or case roles, each with its own curve and
 * tuning. RPM calibration is looked up in both directions, and the profile set is immutable, with
 * edits returning new instances. Assert.Same checks confirm the presets hand out the shared static
 * curve and tuning objects.
 */
using LedProjekt.Core.FanCurves;

namespace LedProjekt.Tests.Core;

public class FanPresetTests
{
    [Fact]
    public void PillResolve_AdaptiveUsesPerformanceWithWarmestSensor()
    {
        // Adaptive also replaces the profile's temperature sensor with the fixed id
        // AdaptiveMaxSensorId.
        var r = FanPillPreset.Resolve("Adaptive")!;
        Assert.Equal(FanMode.Auto, r.Mode);
        Assert.Same(FanCurve.Performance, r.Curve);
        Assert.Same(FanTuning.Performance, r.Tuning);
        Assert.Equal("Performance", r.CurvePresetName);
        Assert.Equal(FanPillPreset.AdaptiveMaxSensorId, r.TempSensorOverride);
    }

    [Fact]
    public void PillResolve_AcceptsExactlyTheListedNames()
    {
        // Every name in All resolves; an unlisted name such as "silent" gives null.
        Assert.All(FanPillPreset.All, p => Assert.NotNull(FanPillPreset.Resolve(p)));
        Assert.Null(FanPillPreset.Resolve("silent"));
        var ziel = FanPillPreset.Resolve("Ziel")!;
        // Ziel selects target-temperature mode, which carries no curve.
        Assert.Equal((FanMode.TargetTemp, (FanCurve?)null), (ziel.Mode, ziel.Curve));
    }

    [Theory]
    [InlineData("CPU AIO", AioFanRole.Pump)]
    [InlineData("lpc/nct/control/0 CPU Fan", AioFanRole.Radiator)]
    [InlineData("Chassis Fan #2", AioFanRole.Case)]
    public void Aio_ClassifiesByTokens(string label, AioFanRole expected)
        => Assert.Equal(expected, AioTowerPreset.Classify(label));

    [Fact]
    public void Aio_PumpPresetDrivesEvaluatorWithWideHysteresis()
    {
        var ev = new FanCurveEvaluator();
        var curve = AioTowerPreset.CurveFor(AioFanRole.Pump);
        var tuning = AioTowerPreset.TuningFor(AioFanRole.Pump);

        // 70 °C maps to 41.5 % on the pump curve at the first reading.
        Assert.Equal(41.5, ev.Evaluate(curve, tuning, 70, 1).OutputPercent, 6);
        // 8 °C lower stays inside the pump's 10 °C hysteresis, so the duty is held.
        Assert.Equal(41.5, ev.Evaluate(curve, tuning, 62, 1).OutputPercent, 6);
        // With zero-RPM off, a 0 % curve point cannot stop the pump.
        Assert.False(tuning.ZeroRpmEnabled);
    }

    [Fact]
    public void Aio_FanTuningIsSilentWithRoleFloor()
    {
        // Radiator and case fans reuse the Silent tuning and differ only in their MinPercent
        // floor.
        Assert.Equal(FanTuning.Silent with { MinPercent = 15 }, AioTowerPreset.TuningFor(AioFanRole.Radiator));
        Assert.Equal(FanTuning.Silent with { MinPercent = 12 }, AioTowerPreset.TuningFor(AioFanRole.Case));
    }

    private static FanCalibration Calibration(CalibrationPoint[] points)
        => new(points, 40, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Calibration_InterpolatesBothWaysOnSortedPoints()
    {
        // Points are given out of order; the lookups work on them sorted by duty: 20→0, 40→800,
        // 60→1200, 100→1500.
        var cal = Calibration([new(60, 1200), new(20, 0), new(40, 800), new(100, 1500)]);

        // Below the first point the RPM holds at 0, 50 % is halfway from 800 to 1200, and above
        // 100 % it holds at 1500.
        Assert.Equal((0.0, 1000.0, 1500.0), (cal.RpmForDuty(10), cal.RpmForDuty(50), cal.RpmForDuty(120)));
        // Stalled 20 % point is skipped: the lowest answer is the 40 % spinning duty.
        Assert.Equal((40.0, 50.0, 100.0), (cal.DutyForRpm(0), cal.DutyForRpm(1000), cal.DutyForRpm(2000)));
        Assert.Equal(1500, cal.MaxRpm);
        Assert.True(cal.IsValid);
    }

    [Fact]
    public void Calibration_WithNewPointsRebuildsLookup()
    {
        var cal = Calibration([new(0, 0), new(100, 1000)]);
        Assert.Equal(500, cal.RpmForDuty(50));

        // A with-expression swaps the points, and the lookup and MaxRpm follow the new points
        // instead of the old 1000 RPM ones.
        var copy = cal with { Points = [new(0, 0), new(100, 2000)] };
        Assert.Equal(1000, copy.RpmForDuty(50));
        Assert.Equal(2000, copy.MaxRpm);
    }

    [Fact]
    public void Calibration_WithoutSpinningPointsGivesZero()
    {
        var stalled = Calibration([new(50, 0)]);
        // With only a stalled point there is no spinning duty to return, so the answer is 0 and
        // the calibration is invalid. An empty point list likewise gives 0 RPM.
        Assert.Equal(0, stalled.DutyForRpm(800));
        Assert.False(stalled.IsValid);
        Assert.Equal(0, Calibration([]).RpmForDuty(50));
    }

    [Fact]
    public void ProfileSet_EditsReturnCopies()
    {
        var a = new FanProfile("fan/1", FanMode.Manual, null, null, ManualPercent: 40);
        // WithProfile keys profiles by FanId and returns a new set; Empty stays empty.
        var set = FanProfileSet.Empty.WithProfile(a);
        var replaced = set.WithProfile(a with { ManualPercent = 70 });

        Assert.Empty(FanProfileSet.Empty.Profiles);
        Assert.Equal(40, set.Profiles["fan/1"].ManualPercent);
        Assert.Equal(70, replaced.GetOrDefault("fan/1").ManualPercent);
        // Ids are compared with exact case, so removing "FAN/1" matches nothing and returns the
        // same instance.
        Assert.Same(replaced, replaced.WithoutFan("FAN/1"));
        Assert.Empty(replaced.WithoutFan("fan/1").Profiles);
        Assert.Single(replaced.Profiles);
    }

    [Fact]
    public void ProfileSet_MissingFanGetsBiosDefaultWithoutChangingSet()
    {
        // A fan with no profile gets a BiosDefault profile for its id, and the lookup adds nothing
        // to the set.
        var p = FanProfileSet.Empty.GetOrDefault("fan/9");
        Assert.Equal(("fan/9", FanMode.BiosDefault), (p.FanId, p.Mode));
        Assert.Empty(FanProfileSet.Empty.Profiles);
    }
}
