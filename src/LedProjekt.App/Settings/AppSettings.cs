using System.Collections.Generic;

namespace LedProjekt.App.Settings;

/// <summary>
/// Init-only record: edits go through `with`, which copies shallowly, so the lists and dictionaries
/// are shared between the old and the new instance.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// System.Text.Json keeps initializer values for fields absent from the file, so a file without
    /// FavoriteColors loads an empty list, not the eight colours in Default.
    /// </summary>
    public List<string> FavoriteColors { get; init; } = new();

    /// <summary>
    /// Canonical name of the user's chosen visual theme. Always one of the
    /// names recognised by <see cref="Themes.ThemeManager"/> — kept as a
    /// plain string for forward-compatibility across downgrades. Defaults to
    /// <see cref="Themes.ThemeManager.DefaultTheme"/>.
    /// </summary>
    public string ActiveTheme { get; init; } = Themes.ThemeManager.DefaultTheme;

    /// <summary>
    /// Shell navigation layout. One of <c>"Sidebar"</c> (default) or
    /// <c>"TopTabs"</c>. Old builds that didn't carry this field
    /// deserialise to the C# default.
    /// </summary>
    public string NavigationStyle { get; init; } = "Sidebar";

    /// <summary>
    /// Per-sensor alarm thresholds. Key is the sensor channel ID
    /// (e.g. "/amdcpu/0/temperature/0"); value is the threshold.
    /// When the sensor exceeds the threshold, the sensor row
    /// is highlighted. Absent keys mean no alarm.
    /// </summary>
    public Dictionary<string, double> SensorThresholds { get; init; } = new();

    /// <summary>
    /// Per-device custom names. Key is the LED device stable ID; value is
    /// the user-chosen display name (e.g. "Case Fan 2 — top").
    /// </summary>
    public Dictionary<string, string> LedDeviceNames { get; init; } = new();

    /// <summary>
    /// User-defined virtual sensors (aggregates). Each entry is serialised as a
    /// <see cref="VirtualSensorSetting"/>; <see cref="LedProjekt.Core.Capability.VirtualSensorDef"/> resolves
    /// them against the live sensor tree.
    /// </summary>
    public List<VirtualSensorSetting> VirtualSensors { get; init; } = new();

    /// <summary>
    /// Rolling sensor log toggle. Default on.
    /// </summary>
    public bool SensorLoggingEnabled { get; init; } = true;

    /// <summary>
    /// Home Assistant MQTT-discovery connection settings.
    /// </summary>
    public HomeAssistantSettings HomeAssistant { get; init; } = HomeAssistantSettings.Default;

    /// <summary>Auto-update preferences.</summary>
    public UpdatesSettings Updates { get; init; } = UpdatesSettings.Default;

    /// <summary>
    /// Home Assistant REST settings of the Network screen: URL, token and lamps.
    /// </summary>
    public NetworkSettings Network { get; init; } = NetworkSettings.Default;

    /// <summary>
    /// Local HTTP API listener settings.
    /// </summary>
    public ApiSettings Api { get; init; } = ApiSettings.Default;

    /// <summary>
    /// Builds a new instance on every access, so mutating its own collections never leaks into the
    /// next Default.
    /// </summary>
    public static AppSettings Default => new()
    {
        FavoriteColors = new() { "#FF0000", "#FF8000", "#FFFF00", "#00FF00", "#00FFFF", "#0080FF", "#FF00FF", "#FFFFFF" },
        ActiveTheme    = Themes.ThemeManager.DefaultTheme,
        NavigationStyle = "Sidebar",
        SensorThresholds = new(),
        LedDeviceNames   = new(),
        VirtualSensors   = new(),
        SensorLoggingEnabled = true,
        HomeAssistant = HomeAssistantSettings.Default,
        Updates       = UpdatesSettings.Default,
        Network       = NetworkSettings.Default,
        Api           = ApiSettings.Default,
    };
}

public sealed record NetworkSettings
{
    public string HaUrl { get; init; } = "";
    public string HaToken { get; init; } = "";
    public Dictionary<string, string> HaLamps { get; init; } = new();

    /// <summary>
    /// Returns a fresh instance on every access, so callers never share one HaLamps dictionary.
    /// </summary>
    public static NetworkSettings Default => new();
}
public sealed record UpdatesSettings
{
    public string Channel { get; init; } = "";
    public static UpdatesSettings Default => new();
}
