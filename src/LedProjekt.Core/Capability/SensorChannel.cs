namespace LedProjekt.Core.Capability;

/// <summary>Normalisierter Sensor-Kanal.</summary>
public sealed record SensorChannel(
    string Id,
    string Name,
    SensorKind Kind,
    string Unit,
    string ProviderId,
    double? CurrentValue);
