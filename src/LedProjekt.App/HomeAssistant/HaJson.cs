using System.Text.Json;
using System.Text.Json.Serialization;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// JSON for the HA MQTT payloads: snake_case names, null members left out unless a member says
/// otherwise (HaLightState.Effect). Output is stable for
/// equal values, so StatePublisher can compare payload strings.
/// </summary>
public static class HaJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Serialises by the runtime type, so every member of the record is written.</summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    /// <summary>Throws <see cref="JsonException"/> on malformed JSON; the payload "null" gives null.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
