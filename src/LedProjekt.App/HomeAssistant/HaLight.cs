namespace LedProjekt.App.HomeAssistant;

/// <summary>Capability tier of an entity extracted from an HA /api/states entry.</summary>
public enum HaLightCapability
{
    /// <summary>
    /// Tiers rise in capability. GetLightsAsync assigns the highest tier the light's supported
    /// modes allow.
    /// </summary>
    Dimmable,
    ColorTemp,
    Color,
    Unknown
}

/// <summary>
/// Lightweight typed view of a Home Assistant light entity as returned by GET /api/states.
/// </summary>
public sealed record HaLight(
    string EntityId,
    string FriendlyName,
    string State,          // "on" | "off" | "unavailable"
    HaLightCapability Capability,
    int MinKelvin,
    int MaxKelvin);
