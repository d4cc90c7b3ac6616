namespace LedProjekt.Core.FanCurves;

/// <summary>
/// How a fan is driven: Auto runs the software curve, TargetTemp the target-temperature
/// controller, Manual a fixed duty, Off 0 %, BiosDefault hands the fan back to the firmware.
/// </summary>
public enum FanMode
{
    Auto,
    TargetTemp,
    Manual,
    Off,
    BiosDefault
}
