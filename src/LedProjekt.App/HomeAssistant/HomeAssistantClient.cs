using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Thin wrapper around the Home Assistant REST API.
/// Uses a single <see cref="HttpClient"/> with a 12-second timeout and Bearer auth.
/// </summary>
public sealed class HomeAssistantClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _base;

    // Supported color-mode strings HA uses in /api/states attributes
    private static readonly string[] ColorModes =
    [
        "rgb", "rgbw", "rgbww", "hs", "xy"
    ];

    /// <param name="baseUrl">Root URL of the HA instance, e.g. "http://192.168.1.10:8123".</param>
    /// <param name="token">Long-lived access token generated in HA profile → Security.</param>
    public HomeAssistantClient(string baseUrl, string token)
    {
        // Null becomes empty, and trailing slashes are removed so appended "/api/..." paths never
        // contain "//".
        _base = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        // A request exceeding 12 s is cancelled and surfaces as an exception to the caller.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token ?? string.Empty);
    }

    /// <summary>
    /// Validate connectivity and credentials by hitting the HA API root.
    /// </summary>
    public async Task<(bool Ok, string Message)> TestAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(_base + "/api/", ct).ConfigureAwait(false);
            // A non-success status is reported as text rather than thrown. Network or timeout
            // failures are reported by the catch below.
            return resp.IsSuccessStatusCode
                ? (true, "API erreichbar")
                : (false, $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns all light entities from HA, excluding "light.auralis_*" which are owned by this
    /// app's own MQTT integration and must never be fed back as lamp colours.
    /// </summary>
    public async Task<IReadOnlyList<HaLight>> GetLightsAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(_base + "/api/states", ct).ConfigureAwait(false);
        // Throws on any non-2xx status, so callers see errors and never an empty list.
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(
            await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

        var result = new List<HaLight>();
        // EnumerateArray throws if the response root is not a JSON array.
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            if (!element.TryGetProperty("entity_id", out var eidProp))
                continue;

            var entityId = eidProp.GetString() ?? string.Empty;
            if (!entityId.StartsWith("light.", StringComparison.Ordinal))
                continue;
            if (entityId.StartsWith("light.auralis_", StringComparison.Ordinal))
                continue;

            var state = element.TryGetProperty("state", out var stateProp)
                ? stateProp.GetString() ?? string.Empty
                : string.Empty;

            // Defaults
            var friendlyName = entityId;
            // These defaults apply when attributes or mode lists are absent.
            var capability = HaLightCapability.Dimmable;
            var minKelvin = 2000;
            var maxKelvin = 6500;

            if (element.TryGetProperty("attributes", out var attrs))
            {
                if (attrs.TryGetProperty("friendly_name", out var fn))
                    friendlyName = fn.GetString() ?? entityId;

                if (attrs.TryGetProperty("supported_color_modes", out var modesEl) &&
                    modesEl.ValueKind == JsonValueKind.Array)
                {
                    var modes = modesEl.EnumerateArray()
                        .Select(m => m.GetString())
                        .Where(s => s != null)
                        .ToList();

                    // Colour wins over colour temperature, so a light listing both "hs" and
                    // "color_temp" becomes Color.
                    if (modes.Any(m => ColorModes.Contains(m, StringComparer.Ordinal)))
                        capability = HaLightCapability.Color;
                    else if (modes.Contains("color_temp", StringComparer.Ordinal))
                        capability = HaLightCapability.ColorTemp;
                    // else stays Dimmable (onoff / brightness only)
                }

                if (attrs.TryGetProperty("min_color_temp_kelvin", out var minKel) &&
                    minKel.ValueKind == JsonValueKind.Number)
                    minKelvin = minKel.GetInt32();

                if (attrs.TryGetProperty("max_color_temp_kelvin", out var maxKel) &&
                    maxKel.ValueKind == JsonValueKind.Number)
                    maxKelvin = maxKel.GetInt32();
            }

            // Guard against nonsensical range reported by HA
            if (maxKelvin <= minKelvin)
            {
                minKelvin = 2000;
                maxKelvin = 6500;
            }

            result.Add(new HaLight(entityId, friendlyName, state, capability, minKelvin, maxKelvin));
        }

        // Case-insensitive by display name, so "bad" and "Büro" sort regardless of casing.
        result.Sort((a, b) => string.Compare(a.FriendlyName, b.FriendlyName, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>Send an RGB colour command for an entity.</summary>
    public Task SetColorAsync(string entityId, byte r, byte g, byte b, CancellationToken ct)
        => PostServiceAsync("turn_on", new { entity_id = entityId, rgb_color = new[] { (int)r, (int)g, (int)b } }, ct);

    /// <summary>Send a colour-temperature command for an entity.</summary>
    public Task SetColorTempAsync(string entityId, int kelvin, CancellationToken ct)
        => PostServiceAsync("turn_on", new { entity_id = entityId, color_temp_kelvin = kelvin }, ct);

    /// <summary>Turn the entity on (no extra attributes — device retains its current colour).</summary>
    public Task TurnOnAsync(string entityId, CancellationToken ct)
        => PostServiceAsync("turn_on", new { entity_id = entityId }, ct);

    /// <summary>Turn the entity off.</summary>
    public Task TurnOffAsync(string entityId, CancellationToken ct)
        => PostServiceAsync("turn_off", new { entity_id = entityId }, ct);

    private async Task PostServiceAsync(string service, object body, CancellationToken ct)
    {
        // Anonymous property names are serialised unchanged, so entity_id and rgb_color reach the
        // API exactly as written.
        var json = JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(_base + "/api/services/light/" + service, content, ct)
            .ConfigureAwait(false);
        // Throws on a non-2xx reply, so the Set/Turn methods fail visibly.
        resp.EnsureSuccessStatusCode();
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();
}
