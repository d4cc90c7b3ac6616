/*
 * Holds one fan's settings, and its tuning falls back to FanTuning.Default when unset. DefaultFor
 * builds a BIOS-default profile that still carries the Default curve.
 */
namespace LedProjekt.Core.FanCurves;

public sealed record FanProfile(
    string FanId,
    FanMode Mode,
    FanCurve? Curve,
    string? TempSensorId,
    double ManualPercent = 50,
    string? CustomLabel = null,
    FanTuning? Tuning = null,
    double TargetTempC = 75,
    FanCalibration? Calibration = null,
    bool UseRpmCurve = false)
{
    public FanTuning EffectiveTuning => Tuning ?? FanTuning.Default;

    public static FanProfile DefaultFor(string fanId, string? tempSensorId = null)
        => new(fanId, FanMode.BiosDefault, FanCurve.Default, tempSensorId);
}
