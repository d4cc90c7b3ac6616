/*
 * Turns a raw temperature reading into a fan output percentage, one call per control tick, and
 * keeps smoothing, hysteresis, spin-up and ramp state between calls inside one evaluator instance.
 * Each Evaluate runs the reading through exponential smoothing, a downward hysteresis hold, curve
 * sampling, min/max and zero-RPM clamping, a spin-up boost after a stop, and a per-second ramp
 * limit. Reset clears that state so the next call starts unfiltered.
 */
namespace LedProjekt.Core.FanCurves;

public readonly record struct FanCurveEvaluation(
    double OutputPercent,
    double TargetPercent,
    double SmoothedTempC,
    double ControlTempC,
    bool IsSpinningUp,
    bool IsStopped);

public sealed class FanCurveEvaluator
{
    /// <summary>
    /// The nullable state stays null until the first Evaluate after construction or Reset, and that
    /// first call takes its input unfiltered.
    /// </summary>
    private double? _smoothedTempC;
    private double? _controlTempC;
    private double? _lastOutput;
    private double _spinUpRemainingSec;

    public double? LastOutput => _lastOutput;

    public void Reset()
    {
        _smoothedTempC = null;
        _controlTempC = null;
        _lastOutput = null;
        _spinUpRemainingSec = 0;
    }

    public FanCurveEvaluation Evaluate(FanCurve curve, FanTuning tuning, double rawTempC, double dtSeconds)
    {
        ArgumentNullException.ThrowIfNull(curve);
        ArgumentNullException.ThrowIfNull(tuning);
        var dt = Math.Clamp(dtSeconds, 0.001, 10.0);

        // Temp-Glättung (Zeitkonstante)
        double smoothedTemp;
        if (tuning.TempSmoothingSeconds <= 0 || _smoothedTempC == null)
        {
            smoothedTemp = rawTempC;
        }
        else
        {
            // Exponential smoothing with the time constant in seconds: with dt 1 and a constant of
            // 4, alpha is about 0.22, so 50 moving towards 60 gives about 52.2.
            var alpha = 1.0 - Math.Exp(-dt / tuning.TempSmoothingSeconds);
            smoothedTemp = _smoothedTempC.Value + alpha * (rawTempC - _smoothedTempC.Value);
        }
        _smoothedTempC = smoothedTemp;

        // Hysterese (auf der geglätteten Temperatur) + Memory der letzten Hold-Temperatur
        double controlTemp;
        // Rising temperatures pass straight through. Falling ones hold the previous value until
        // they drop more than TempHysteresisC below it, then trail by that margin; for example,
        // with a held 70 and hysteresis 3, 68 keeps 70 and 66 gives 69.
        if (_controlTempC == null || smoothedTemp >= _controlTempC.Value)
        {
            controlTemp = smoothedTemp;
        }
        else if (smoothedTemp < _controlTempC.Value - tuning.TempHysteresisC)
        {
            controlTemp = smoothedTemp + tuning.TempHysteresisC;
        }
        else
        {
            controlTemp = _controlTempC.Value;
        }
        _controlTempC = controlTemp;

        var target = CurveEngine.Sample(curve, controlTemp);

        var zeroRpm = tuning.ZeroRpmEnabled && target <= 0;
        var targetPct = zeroRpm ? 0 : Math.Clamp(target, tuning.MinPercent, tuning.MaxPercent);

        // Spin-up Impuls bei Stopp->Start
        var wasStopped = _lastOutput is <= 0;
        if (targetPct > 0 && wasStopped)
            _spinUpRemainingSec = tuning.SpinUpSeconds;

        var spinningUp = targetPct > 0 && _spinUpRemainingSec > 0;
        if (spinningUp)
        {
            targetPct = Math.Max(targetPct, Math.Min(tuning.SpinUpPercent, tuning.MaxPercent));
            _spinUpRemainingSec -= dt;
        }
        else
        {
            _spinUpRemainingSec = 0;
        }

        // Rampe (Limit pro Sekunde)
        double output;
        if (_lastOutput is not { } last)
        {
            output = targetPct;
        }
        else
        {
            // Rampe greift nur im Dauerlauf — Spin-up und 0-RPM bleiben bewusst ungefiltert
            var rampUp = spinningUp || tuning.RampUpPercentPerSecond <= 0 ? double.PositiveInfinity : tuning.RampUpPercentPerSecond * dt;
            var rampDown = zeroRpm || tuning.RampDownPercentPerSecond <= 0 ? double.PositiveInfinity : tuning.RampDownPercentPerSecond * dt;
            // The step from the last output is bounded per tick: last 30, target 80, 5 %/s and dt
            // 1 give 35.
            output = last + Math.Clamp(targetPct - last, -rampDown, rampUp);
        }
        output = Math.Clamp(output, 0, 100);
        _lastOutput = output;

        return new FanCurveEvaluation(
            OutputPercent: output,
            TargetPercent: targetPct,
            SmoothedTempC: smoothedTemp,
            ControlTempC: controlTemp,
            IsSpinningUp: spinningUp,
            IsStopped: zeroRpm && output <= 0);
    }
}
