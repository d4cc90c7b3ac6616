/*
 * Maps a fan mode button name to a mode and, for automatic modes, to a preset curve, tuning and
 * preset name. Names that the switch does not list, including differently cased ones, resolve to
 * null.
 */
namespace LedProjekt.Core.FanCurves;

public sealed record FanPillResolution(
    FanMode Mode,
    FanCurve? Curve,
    FanTuning? Tuning,
    string? CurvePresetName,
    string? TempSensorOverride);

public static class FanPillPreset
{
    /// <summary>
    /// Lists exactly the eight names that Resolve handles.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        "Silent", "Default", "Performance", "Adaptive", "Ziel", "Manual", "Off", "Bios"
    };

    // Virtueller Sensor-Marker fuer den Adaptiv-Pill: der Backend-Loop nimmt den wärmsten
    // Sensor statt eines festen Sensors.
    public const string AdaptiveMaxSensorId = "synthetic:adaptive-max";

    public static FanPillResolution? Resolve(string pill) => pill switch
    {
        "Silent" => new FanPillResolution(FanMode.Auto, FanCurve.Silent, FanTuning.Silent, "Silent", null),
        "Default" => new FanPillResolution(FanMode.Auto, FanCurve.Default, FanTuning.Default, "Default", null),
        "Performance" => new FanPillResolution(FanMode.Auto, FanCurve.Performance, FanTuning.Performance, "Performance", null),
        "Adaptive" => new FanPillResolution(FanMode.Auto, FanCurve.Performance, FanTuning.Performance, "Performance", AdaptiveMaxSensorId),
        "Ziel" => new FanPillResolution(FanMode.TargetTemp, null, null, null, null),
        "Manual" => new FanPillResolution(FanMode.Manual, null, null, null, null),
        "Off" => new FanPillResolution(FanMode.Off, null, null, null, null),
        "Bios" => new FanPillResolution(FanMode.BiosDefault, null, null, null, null),
        _ => null
    };
}
