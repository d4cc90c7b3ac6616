namespace LedProjekt.Core.FanCurves;

/// <summary>Role of a fan within a liquid cooler (AIO) or a fan tower.</summary>
public enum AioFanRole
{
    Pump,
    Radiator,
    Case
}
