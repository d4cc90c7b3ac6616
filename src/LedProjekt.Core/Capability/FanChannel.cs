namespace LedProjekt.Core.Capability;

/// <summary>Fassung B (EC-FB-006): normalisierter Fan-Kanal.</summary>
public sealed record FanChannel(
    string Id,
    string Name,
    bool IsWritable,
    int? CurrentRpm,
    string ProviderId,
    string RawName = "");
