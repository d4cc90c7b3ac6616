namespace LedProjekt.Core.Capability;

/// <summary>Normalisierter Fan-Kanal.</summary>
public sealed record FanChannel(
    string Id,
    string Name,
    bool IsWritable,
    int? CurrentRpm,
    string ProviderId,
    string RawName = "");
