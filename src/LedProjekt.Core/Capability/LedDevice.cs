namespace LedProjekt.Core.Capability;

/// <summary>Normalisiertes LED-Gerät.</summary>
public sealed record LedDevice(
    string Id,
    string Name,
    string Vendor,
    int LedCount,
    string ProviderId,
    bool SupportsPerLedColor = true);
