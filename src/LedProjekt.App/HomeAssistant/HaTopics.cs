using System;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// The MQTT topic layout, kept in one place so the client and the discovery
/// payloads agree.
/// </summary>
public sealed class HaTopics
{
    // Entity component names used in topics.
    public const string ComponentLight  = "light";
    public const string ComponentSelect = "select";
    public const string ComponentSensor = "sensor";

    // Availability payloads.
    public const string PayloadOnline  = "online";
    public const string PayloadOffline = "offline";

    private readonly string _discoveryPrefix;

    public HaTopics(string discoveryPrefix, string baseId)
    {
        // A blank prefix falls back to "homeassistant"; outer slashes are trimmed so
        // "/homeassistant/" adds no empty topic segments.
        _discoveryPrefix = string.IsNullOrWhiteSpace(discoveryPrefix) ? "homeassistant" : discoveryPrefix.Trim().Trim('/');
        // Not sanitized here; TryParseCommand splits on '/', so a BaseId containing '/' would
        // never match its own commands. ResolveBaseId gives a sanitized id.
        BaseId = baseId;
    }

    /// <summary>The state/command root, e.g. <c>auralis_mypc</c>.</summary>
    public string BaseId { get; }

    /// <summary>The availability topic every entity points at.</summary>
    public string Availability => BaseId + "/status";

    /// <summary>Retained discovery config: <c>{prefix}/{component}/{base}/{object}/config</c>.</summary>
    public string Discovery(string component, string objectId)
        => $"{_discoveryPrefix}/{component}/{BaseId}/{objectId}/config";

    /// <summary>Command topic, one per entity.</summary>
    public string Command(string component, string objectId)
        => $"{BaseId}/{component}/{objectId}/set";

    /// <summary>State topic, one per entity.</summary>
    public string State(string component, string objectId)
        => $"{BaseId}/{component}/{objectId}/state";

    /// <summary>Wildcard the client subscribes to for everything we expose.</summary>
    public string CommandWildcard => BaseId + "/+/+/set";

    /// <summary>
    /// Split a command topic back into component + object. Returns false for
    /// anything that isn't one of ours.
    /// </summary>
    public bool TryParseCommand(string topic, out string component, out string objectId)
    {
        // Outs are set first because every return path must assign them.
        component = "";
        objectId = "";
        if (string.IsNullOrEmpty(topic)) return false;

        var parts = topic.Split('/');
        // Exactly four segments, base/component/object/set, the shape Command builds and
        // CommandWildcard subscribes to.
        if (parts.Length != 4 || parts[0] != BaseId || parts[3] != "set") return false;

        component = parts[1];
        objectId = parts[2];
        return true;
    }

    public static string ResolveBaseId(string? configuredBaseTopic, string machineName)
    {
        if (!string.IsNullOrWhiteSpace(configuredBaseTopic))
            return Sanitize(configuredBaseTopic);
        return "auralis_" + Sanitize(machineName);
    }

    /// <summary>
    /// Make a host/device id safe as an MQTT topic segment and a HA object id:
    /// lowercase, and every run of characters that isn't <c>[a-z0-9]</c>
    /// becomes a single underscore.
    /// </summary>
    public static string Sanitize(string value)
    {
        // Empty input gives "x" so a topic segment is never empty.
        if (string.IsNullOrEmpty(value)) return "x";
        var sb = new System.Text.StringBuilder(value.Length);
        bool lastWasSep = false;
        foreach (var c in value)
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                sb.Append(c);
                lastWasSep = false;
            }
            else if (c >= 'A' && c <= 'Z')
            {
                // Adding 32 maps ASCII upper case to lower; non-ASCII letters count as separators,
                // so "Lüfter CPU #1" becomes "l_fter_cpu_1".
                sb.Append((char)(c + 32));
                lastWasSep = false;
            }
            else if (!lastWasSep)
            {
                sb.Append('_');
                lastWasSep = true;
            }
        }

        // Edge underscores are dropped, e.g. "--gpu--" becomes "gpu"; input of only symbols like
        // "###" ends empty and becomes "x".
        var result = sb.ToString().Trim('_');
        return result.Length == 0 ? "x" : result;
    }
}
