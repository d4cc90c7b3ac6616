namespace LedProjekt.Core.Capability;

/// <summary>Art eines normalisierten Sensor-Kanals.</summary>
public enum SensorKind
{
    Temperature,
    Fan,
    Usage,
    Voltage,
    Clock,
    Power
}
