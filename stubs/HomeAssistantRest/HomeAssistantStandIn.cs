// Stand-in for a Home Assistant server: a small loopback REST API holding a few simulated lights in
// memory. It answers only the calls HomeAssistantClient makes; it is not Home Assistant.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LedProjekt.Stubs.HomeAssistantRest;

/// <summary>A light of the stand-in as it is at the moment it is read.</summary>
public sealed record StandInLight(string EntityId, string FriendlyName, string State,
    (int R, int G, int B)? RgbColor, int? ColorTempKelvin);

/// <summary>
/// Serves GET /api/, GET /api/states and POST /api/services/light/turn_on|turn_off on
/// http://127.0.0.1:&lt;port&gt;/ with a bearer token; service calls change the held lights.
/// </summary>
public sealed class HomeAssistantStandIn : IDisposable
{
    private sealed class Entity(string entityId, string friendlyName, string state, string[] modes,
        int? minKelvin = null, int? maxKelvin = null, (int R, int G, int B)? rgb = null, int? kelvin = null)
    {
        public string EntityId { get; } = entityId;
        public string FriendlyName { get; } = friendlyName;
        public string[] Modes { get; } = modes;
        public int? MinKelvin { get; } = minKelvin;
        public int? MaxKelvin { get; } = maxKelvin;
        public string State { get; set; } = state;
        public (int R, int G, int B)? Rgb { get; set; } = rgb;
        public int? Kelvin { get; set; } = kelvin;
        public bool HasRgb => Modes.Contains("rgb");
        public bool HasColorTemp => Modes.Contains("color_temp");
    }

    private readonly HttpListener _listener = new();
    private readonly Lock _gate = new();
    private readonly List<Entity> _entities =
    [
        new("light.stehlampe_wohnzimmer", "Stehlampe Wohnzimmer", "on", ["color_temp", "rgb"], 2000, 6500, rgb: (255, 180, 100)),
        new("light.deckenlampe_kueche", "Deckenlampe Küche", "off", ["color_temp"], 2700, 6500, kelvin: 3000),
        new("light.flurlicht", "Flurlicht", "off", ["onoff"]),
        new("light.auralis_gehaeuse", "Auralis Gehäuse", "on", ["rgb"], rgb: (0, 120, 255)),
        new("switch.steckdose_buero", "Steckdose Büro", "off", []),
    ];
    private readonly Task _loop;

    public string Url { get; }
    public string Token { get; }

    /// <summary>Starts listening on http://127.0.0.1:<paramref name="port"/>/ at once.</summary>
    public HomeAssistantStandIn(int port, string token)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        Token = token;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>The held light's current state; throws KeyNotFoundException for an unknown id.</summary>
    public StandInLight GetLight(string entityId)
    {
        lock (_gate)
        {
            var e = _entities.Find(x => x.EntityId == entityId) ?? throw new KeyNotFoundException(entityId);
            return new StandInLight(e.EntityId, e.FriendlyName, e.State, e.Rgb, e.Kelvin);
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // listener closed
            }

            try
            {
                var (status, body) = Answer(ctx.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                ctx.Response.Abort(); // the caller went away
            }
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest req)
    {
        if (req.Headers["Authorization"] != "Bearer " + Token)
            return (401, Message("401: Unauthorized"));

        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/api/")
            return (200, Message("API running."));
        if (req.HttpMethod == "GET" && path == "/api/states")
        {
            lock (_gate)
                return (200, new JsonArray(_entities.Select(e => (JsonNode?)ToJson(e)).ToArray()).ToJsonString());
        }
        if (req.HttpMethod == "POST" && path is "/api/services/light/turn_on" or "/api/services/light/turn_off")
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            return CallService(path.EndsWith("turn_on", StringComparison.Ordinal), reader.ReadToEnd());
        }
        // Other endpoints, such as GET /api/states/<entity_id>, give 404 here, unlike Home
        // Assistant, which serves them.
        return (404, Message("404: Not Found"));
    }

    private (int Status, string Body) CallService(bool turnOn, string json)
    {
        JsonObject? data;
        try { data = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return (400, Message("Invalid JSON specified.")); }
        // entity_id must be one string here, so a list of ids gives 400, unlike Home Assistant,
        // which accepts a list.
        if (data?["entity_id"] is not JsonValue idValue || !idValue.TryGetValue(out string? entityId))
            return (400, Message("entity_id missing."));

        (int, int, int)? rgb = null;
        if (data["rgb_color"] is { } rgbNode)
        {
            if (rgbNode is not JsonArray { Count: 3 } a || !a.All(n => n is JsonValue v && v.TryGetValue(out int c) && c is >= 0 and <= 255))
                return (400, Message("rgb_color must be [r, g, b] with 0-255."));
            rgb = (a[0]!.GetValue<int>(), a[1]!.GetValue<int>(), a[2]!.GetValue<int>());
        }
        int? kelvin = null;
        if (data["color_temp_kelvin"] is { } kNode)
        {
            if (kNode is not JsonValue kv || !kv.TryGetValue(out int k))
                return (400, Message("color_temp_kelvin must be a number."));
            kelvin = k;
        }

        lock (_gate)
        {
            var e = _entities.Find(x => x.EntityId == entityId && x.EntityId.StartsWith("light.", StringComparison.Ordinal));
            if (e == null)
                return (400, Message($"Unknown light: {entityId}"));

            e.State = turnOn ? "on" : "off";
            // A light takes only what it supports; a colour command replaces the white tone and back.
            if (turnOn && rgb is { } c && e.HasRgb)
            {
                e.Rgb = c;
                e.Kelvin = null;
            }
            if (turnOn && kelvin is { } kel && e.HasColorTemp)
            {
                e.Kelvin = Math.Clamp(kel, e.MinKelvin!.Value, e.MaxKelvin!.Value);
                e.Rgb = null;
            }
            return (200, new JsonArray(ToJson(e)).ToJsonString());
        }
    }

    private static JsonObject ToJson(Entity e)
    {
        var attrs = new JsonObject { ["friendly_name"] = e.FriendlyName };
        if (e.Modes.Length > 0)
            attrs["supported_color_modes"] = new JsonArray(e.Modes.Select(m => (JsonNode?)m).ToArray());
        if (e.HasColorTemp)
        {
            attrs["min_color_temp_kelvin"] = e.MinKelvin;
            attrs["max_color_temp_kelvin"] = e.MaxKelvin;
            attrs["color_temp_kelvin"] = e.Kelvin;
        }
        if (e.HasRgb)
            attrs["rgb_color"] = e.Rgb is { } c ? new JsonArray(c.R, c.G, c.B) : null;
        // State objects carry only entity_id, state and attributes here, without the last_changed,
        // last_updated and context fields Home Assistant includes.
        return new JsonObject { ["entity_id"] = e.EntityId, ["state"] = e.State, ["attributes"] = attrs };
    }

    private static string Message(string text) => new JsonObject { ["message"] = text }.ToJsonString();

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }
}
