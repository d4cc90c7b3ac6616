/*
 * Immutable record pairing a sensor's Home Assistant ids and name with its source sensor id.
 */
namespace LedProjekt.App.HomeAssistant;

public sealed record HaSensorEntity(
    string ObjectId, string Name, string UniqueId, string SensorId);
