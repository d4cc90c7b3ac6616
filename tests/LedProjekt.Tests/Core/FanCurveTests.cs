/*
 * Exercises the fan control maths. FanCurveEvaluator carries state from call to call, as Reset
 * shows, so every test creates a new one. The file also covers the stateless CurveEngine.Sample,
 * FanTuning.Sanitized, and TargetTempController, which integrates its output from a starting duty
 * towards a target temperature. Evaluate calls take a reading plus the seconds since the previous
 * call. Most tests switch off smoothing or hysteresis so a single rule can be checked with exact
 * numbers.
 */
using LedProjekt.Core.FanCurves;

namespace LedProjekt.Tests.Core;

public class FanCurveTests
{
    /// <summary>
    /// Asks 0 % at or below 30 °C, for testing how a fan stops and restarts, and rises to 50 % at
    /// 60 °C.
    /// </summary>
    private static readonly FanCurve StopCurve = new([new CurvePoint(30, 0), new CurvePoint(60, 50)]);

    [Fact]
    public void Evaluator_FollowsCurveAndSmoothsLaterReadings()
    {
        var ev = new FanCurveEvaluator();

        // The first reading has nothing to smooth against and is used as-is: 50 °C sits at 40 % on
        // the default curve.
        Assert.Equal(40, ev.Evaluate(FanCurve.Default, FanTuning.Default, 50, 1).OutputPercent, 6);
        // alpha = 1 - e^-1 -> smoothed 56.32 °C -> 46.32 % on the 40..60 °C segment.
        var r = ev.Evaluate(FanCurve.Default, FanTuning.Default, 60, 3);
        Assert.Equal(56.3212, r.SmoothedTempC, 3);
        Assert.Equal(46.3212, r.OutputPercent, 3);
    }

    [Fact]
    public void Evaluator_HoldsFallingTempWithinHysteresisThenTrails()
    {
        var ev = new FanCurveEvaluator();
        // Smoothing is off, so the raw reading becomes the control temperature and only the
        // hysteresis rule is in play.
        var tuning = new FanTuning(TempHysteresisC: 3, TempSmoothingSeconds: 0, RampDownPercentPerSecond: 0);

        ev.Evaluate(FanCurve.Default, tuning, 70, 1);
        // A 2 °C fall is inside the 3 °C band, so the control temperature stays at 70.
        Assert.Equal(70, ev.Evaluate(FanCurve.Default, tuning, 68, 1).ControlTempC);
        var r = ev.Evaluate(FanCurve.Default, tuning, 66, 1);
        // A 4 °C fall leaves the band, and the control temperature trails to reading plus
        // hysteresis: 66 + 3 = 69.
        Assert.Equal(69, r.ControlTempC);
        Assert.Equal(68, r.OutputPercent, 6);
    }

    [Fact]
    public void Evaluator_LimitsRampUpAndDownPerSecond()
    {
        var ev = new FanCurveEvaluator();
        var tuning = new FanTuning(TempHysteresisC: 0, TempSmoothingSeconds: 0,
            RampUpPercentPerSecond: 5, RampDownPercentPerSecond: 2);

        // The first call is not ramp-limited: 40 °C maps straight to 30 %.
        Assert.Equal(30, ev.Evaluate(FanCurve.Default, tuning, 40, 1).OutputPercent);
        // The curve asks more at 60 °C, but one second at 5 %/s only allows 30 + 5.
        Assert.Equal(35, ev.Evaluate(FanCurve.Default, tuning, 60, 1).OutputPercent);
        // When falling, the 2 %/s limit allows only 35 - 2.
        Assert.Equal(33, ev.Evaluate(FanCurve.Default, tuning, 20, 1).OutputPercent);
    }

    [Fact]
    public void Evaluator_KicksStoppedFanWithSpinUpPastRampThenReturnsToCurve()
    {
        var ev = new FanCurveEvaluator();
        var tuning = new FanTuning(TempHysteresisC: 0, TempSmoothingSeconds: 0,
            RampUpPercentPerSecond: 5, RampDownPercentPerSecond: 5,
            ZeroRpmEnabled: true, SpinUpPercent: 30, SpinUpSeconds: 1);

        // At 20 °C the stop curve asks 0 % and zero-RPM is on, so the fan is stopped.
        Assert.True(ev.Evaluate(StopCurve, tuning, 20, 1).IsStopped);
        // Restarting a stopped fan jumps straight to SpinUpPercent 30, though the 5 %/s ramp would
        // only allow 5.
        var kick = ev.Evaluate(StopCurve, tuning, 36, 1);
        Assert.True(kick.IsSpinningUp);
        Assert.Equal(30, kick.OutputPercent);
        // Curve asks 10 % at 36 °C; the kick is over, so the ramp-down limit applies.
        var after = ev.Evaluate(StopCurve, tuning, 36, 1);
        Assert.False(after.IsSpinningUp);
        Assert.Equal(25, after.OutputPercent, 6);
    }

    [Theory]
    [InlineData(true, 0)]   // zero-RPM stop skips the ramp
    [InlineData(false, 45)] // MinPercent 20 applies, ramped down 5 %/s
    public void Evaluator_ZeroCurveStopsOnlyWithZeroRpm(bool zeroRpm, double expected)
    {
        var ev = new FanCurveEvaluator();
        var tuning = new FanTuning(TempHysteresisC: 0, TempSmoothingSeconds: 0,
            RampDownPercentPerSecond: 5, MinPercent: 20, ZeroRpmEnabled: zeroRpm);

        // 60 °C gives 50 % on the stop curve, the starting point for the drop to 0 %.
        ev.Evaluate(StopCurve, tuning, 60, 1);
        var r = ev.Evaluate(StopCurve, tuning, 20, 1);
        Assert.Equal(expected, r.OutputPercent);
        Assert.Equal(zeroRpm, r.IsStopped);
    }

    [Fact]
    public void Evaluator_ResetStartsFromRawReading()
    {
        var ev = new FanCurveEvaluator();
        ev.Evaluate(FanCurve.Default, FanTuning.Default, 70, 1);
        // After Reset, 40 °C is taken raw and maps straight to 30 %, as if it were the first
        // reading.
        ev.Reset();

        var r = ev.Evaluate(FanCurve.Default, FanTuning.Default, 40, 1);
        Assert.Equal(40, r.SmoothedTempC);
        Assert.Equal(30, r.OutputPercent);
    }

    /// <summary>
    /// Sample holds the first or last point outside the curve and interpolates linearly between
    /// points (30 °C is halfway from -10 to 50). It then clamps to 0..100 and treats a NaN reading
    /// as full speed.
    /// </summary>
    [Theory]
    [InlineData(10, 0)]          // below first point, -10 clamped
    [InlineData(30, 20)]         // interpolated
    [InlineData(70, 100)]        // above last point, 120 clamped
    [InlineData(double.NaN, 100)]
    public void CurveEngine_SampleHoldsEndsAndClamps(double tempC, double expected)
    {
        // Points run past both ends of 0..100 so the test can show the clamp applies after
        // interpolation.
        var curve = new FanCurve([new CurvePoint(20, -10), new CurvePoint(40, 50), new CurvePoint(60, 120)]);
        Assert.Equal(expected, CurveEngine.Sample(curve, tempC), 6);
    }

    [Fact]
    public void Tuning_SanitizedSwapsInvertedBoundsAndClamps()
    {
        // MinPercent above MaxPercent is swapped, hysteresis 50 is clamped to 20, and a negative
        // spin-up time becomes 0.
        var t = new FanTuning(TempHysteresisC: 50, MinPercent: 80, MaxPercent: 20, SpinUpSeconds: -1).Sanitized();
        Assert.Equal((20.0, 80.0, 20.0, 0.0), (t.MinPercent, t.MaxPercent, t.TempHysteresisC, t.SpinUpSeconds));
    }

    [Fact]
    public void TargetTemp_IntegratesFromInitialOutputWithSmoothing()
    {
        // Evaluate takes the target, tuning, reading and seconds elapsed. Output starts at 40 %
        // and moves by error × gain × seconds, with a gain of 1.2 %/s/°C when too hot and 0.5 when
        // too cool.
        var c = new TargetTempController();
        // 5 °C hot for 1 s: 40 + 5 * 1.2 = 46.
        Assert.Equal(46, c.Evaluate(70, FanTuning.Default, 75, 1), 6);
        // Smoothed 68.68 °C -> 1.32 °C cool for 3 s at 0.5 %/s/°C.
        var smoothed = 75 + (1 - Math.Exp(-1)) * (65 - 75);
        // Second call: 46 - 1.32 × 0.5 × 3 ≈ 44.02, using the smoothed reading rather than the raw
        // 65.
        Assert.Equal(46 + (smoothed - 70) * 0.5 * 3, c.Evaluate(70, FanTuning.Default, 65, 3), 6);
    }

    [Fact]
    public void TargetTemp_HoldsInsideDeadband()
    {
        var c = new TargetTempController();
        var t = new FanTuning(TempSmoothingSeconds: 0);
        c.Evaluate(70, t, 75, 1);
        // 70.5 °C against a 70 °C target is inside the deadband, so the 46 % from the first call
        // is kept.
        Assert.Equal(46, c.Evaluate(70, t, 70.5, 1), 6);
    }

    [Fact]
    public void TargetTemp_CapsErrorAndTimeStep()
    {
        var t = new FanTuning(TempSmoothingSeconds: 0);
        // 20 °C cool counts as 10: 40 - 10 * 0.5 * 2 = 30.
        Assert.Equal(30, new TargetTempController().Evaluate(70, t, 50, 2), 6);
        // A 30 s gap counts as 5 s: 40 + 2 * 1.2 * 5 = 52.
        Assert.Equal(52, new TargetTempController().Evaluate(70, t, 72, 30), 6);
    }

    [Theory]
    [InlineData(false, 15)]
    [InlineData(true, 0)]
    public void TargetTemp_FloorIs15UnlessZeroRpm(bool zeroRpm, double expected)
    {
        var c = new TargetTempController();
        var t = new FanTuning(TempSmoothingSeconds: 0, ZeroRpmEnabled: zeroRpm);
        // The first 5 s at 10 °C too cool already reaches 40 - 25 = 15. The second call would
        // reach -10, so only the floor decides the result.
        c.Evaluate(70, t, 50, 5);
        Assert.Equal(expected, c.Evaluate(70, t, 50, 5));
    }

    [Fact]
    public void TargetTemp_CeilingBelowFloorPinsAtFloor()
    {
        var t = new FanTuning(TempSmoothingSeconds: 0, MaxPercent: 10);
        // At 90 °C the controller pushes up, but with the ceiling at 10 % the 15 % floor still
        // wins.
        Assert.Equal(15, new TargetTempController().Evaluate(70, t, 90, 1));
    }
}
