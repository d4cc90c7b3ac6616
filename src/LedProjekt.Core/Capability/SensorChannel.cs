namespace LedProjekt.Core.Capability;

/// <summary>Fassung B (EC-FB-006): normalisierter Sensor-Kanal.</summary>
public sealed record SensorChannel(
    string Id,
    string Name,
    SensorKind Kind,
    string Unit,
    string ProviderId,
    double? CurrentValue);
