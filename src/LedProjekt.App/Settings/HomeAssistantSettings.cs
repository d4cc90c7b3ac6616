namespace LedProjekt.App.Settings;

/// <summary>
/// User-configurable Home Assistant (MQTT discovery) settings.
/// </summary>
public sealed record HomeAssistantSettings
{
    /// <summary>Master switch.</summary>
    public bool Enabled { get; init; }

    /// <summary>MQTT broker hostname or IP.</summary>
    public string BrokerHost { get; init; } = "";

    /// <summary>MQTT broker port (1883 plain, 8883 TLS).</summary>
    public int BrokerPort { get; init; } = 1883;

    /// <summary>Optional broker username.</summary>
    public string Username { get; init; } = "";

    /// <summary>Optional broker password.</summary>
    public string Password { get; init; } = "";

    /// <summary>Connect over TLS.</summary>
    public bool UseTls { get; init; }

    /// <summary>Home Assistant MQTT discovery prefix.</summary>
    public string DiscoveryPrefix { get; init; } = "homeassistant";

    /// <summary>Topic root the bridge publishes/subscribes under.</summary>
    public string BaseTopic { get; init; } = "";

    /// <summary>Name shown for the device in Home Assistant.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>Expose LEDs to Home Assistant.</summary>
    public bool ExposeLights { get; init; } = true;

    /// <summary>Expose fans to Home Assistant.</summary>
    public bool ExposeFans { get; init; } = true;

    /// <summary>Expose temperature sensors to Home Assistant.</summary>
    public bool ExposeSensors { get; init; } = true;

    /// <summary>Optional sensor allowlist (sensor ids).</summary>
    public List<string> SensorAllowlist { get; init; } = new();

    /// <summary>
    /// Returns a new instance on every access, so callers never share the mutable SensorAllowlist.
    /// The defaults are disabled, an empty broker host, port 1883, the "homeassistant" discovery
    /// prefix, and lights, fans and sensors all exposed.
    /// </summary>
    public static HomeAssistantSettings Default => new();
}
