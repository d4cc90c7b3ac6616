namespace LedProjekt.Core.Capability;

/// <summary>Fassung B (EC-FB-006): normalisiertes LED-Gerät.</summary>
public sealed record LedDevice(
    string Id,
    string Name,
    string Vendor,
    int LedCount,
    string ProviderId,
    bool SupportsPerLedColor = true);
