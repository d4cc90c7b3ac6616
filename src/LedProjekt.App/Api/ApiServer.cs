using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using LedProjekt.App.FanControl;
using LedProjekt.App.FxControl;
using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Cpu;
using LedProjekt.Core.Effects;
using LedProjekt.Core.Net;
using LedProjekt.Hardware.Cpu;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.Api;

/// <summary>
/// Local HTTP API on all interfaces. Loopback peers are always served, remote peers only inside
/// <see cref="ApiSettings.RemoteAllowedCidrs"/>. Every request reads the runners' live state;
/// <c>/api/fx/*</c> drives the <see cref="EffectRunner"/>.
/// </summary>
public sealed class ApiServer : IDisposable
{
    /// <summary>A CCD snapshot this young is reused, so API reads do not shorten the UI's sampling interval.</summary>
    private static readonly TimeSpan CcdMaxAge = TimeSpan.FromSeconds(2);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Lock _gate = new();
    private readonly CapabilityDetector _detector;
    private readonly ISensorProvider _sensors;
    private readonly FanController _fanController;
    private readonly EffectRunner _effectRunner;
    private readonly CcdMonitor _ccdMonitor;
    private readonly IpAllowList _allowList;
    private readonly int _port;
    /// <summary>Providers the EffectRunner resolves; only their devices are effect targets.</summary>
    private readonly HashSet<string> _fxProviderIds;

    private HttpListener? _listener;
    private Task? _acceptLoop;
    private bool _disposed;

    public ApiServer(
        CapabilityDetector detector, ILedProvider openRgb, ISensorProvider sensors,
        ILedProvider auraDirect, FanController fanController, IFanProvider fanProvider,
        EffectRunner effectRunner, CcdMonitor ccdMonitor, ApiSettings settings, int port)
    {
        _detector = detector;
        _sensors = sensors;
        _fanController = fanController;
        _effectRunner = effectRunner;
        _ccdMonitor = ccdMonitor;
        _port = port;
        _fxProviderIds = new(StringComparer.Ordinal) { openRgb.ProviderId, auraDirect.ProviderId };

        // Unparsable entries are dropped; an empty list denies every remote peer.
        _allowList = new IpAllowList(settings.RemoteAllowedCidrs ?? []);
        foreach (var rejected in _allowList.Rejected)
            AppLogger.Warn($"API: ungültiger CIDR-Eintrag '{rejected}' wird ignoriert.");
    }

    /// <summary>Opens the listener and starts accepting requests. Throws when the port cannot be bound.</summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_listener != null) return;

            HttpListener listener;
            try
            {
                listener = Open($"http://*:{_port}/");
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 5)
            {
                // Windows reserves wildcard prefixes for admins (or a urlacl); without them only
                // loopback can be bound, so remote peers cannot reach the API.
                AppLogger.Warn($"API: kein Zugriff auf alle Interfaces ({ex.Message}) — nur localhost:{_port}.");
                listener = Open($"http://localhost:{_port}/");
            }

            _listener = listener;
            _acceptLoop = Task.Run(() => AcceptLoopAsync(listener));
            AppLogger.Info($"API: listening on {string.Join(", ", listener.Prefixes)} ({_allowList.Accepted.Count} remote CIDRs).");
        }
    }

    private static HttpListener Open(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
            return listener;
        }
        catch
        {
            try { listener.Close(); } catch { /* failed start */ }
            throw;
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Dispose closed the listener.
                break;
            }

            // Each request runs on its own, so a blocking effect start does not hold up state reads.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            if (!IsPeerAllowed(request.RemoteEndPoint?.Address))
            {
                await WriteJsonAsync(response, 403, new { error = "forbidden" }).ConfigureAwait(false);
                return;
            }

            var path = (request.Url?.AbsolutePath ?? "/").TrimEnd('/');
            (string Method, Func<HttpListenerContext, Task> Handler)? route = path.ToLowerInvariant() switch
            {
                "/api/state" => ("GET", HandleStateAsync),
                "/api/fx/start" => ("POST", HandleFxStartAsync),
                "/api/fx/stop" => ("POST", HandleFxStopAsync),
                _ => null,
            };

            if (route is not { } r)
                await WriteJsonAsync(response, 404, new { error = "not found" }).ConfigureAwait(false);
            else if (!string.Equals(request.HttpMethod, r.Method, StringComparison.OrdinalIgnoreCase))
            {
                response.AddHeader("Allow", r.Method);
                await WriteJsonAsync(response, 405, new { error = "method not allowed" }).ConfigureAwait(false);
            }
            else
                await r.Handler(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"API: {request.HttpMethod} {request.Url?.AbsolutePath} fehlgeschlagen: {ex.Message}");
            try { await WriteJsonAsync(response, 500, new { error = ex.Message }).ConfigureAwait(false); }
            catch { /* client gone or listener closed */ }
        }
    }

    /// <summary>Loopback is always served; any other peer must fall inside the allow-list.</summary>
    private bool IsPeerAllowed(IPAddress? address)
    {
        if (address == null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address) || _allowList.Contains(address);
    }

    private async Task HandleStateAsync(HttpListenerContext context)
    {
        var matrix = _detector.Latest ?? CapabilityMatrix.Empty;

        // A failing sensor read leaves every value null instead of failing the whole state.
        IReadOnlyDictionary<string, double> values;
        try { values = (await _sensors.GetSnapshotAsync(CancellationToken.None).ConfigureAwait(false)).Values; }
        catch (Exception ex)
        {
            AppLogger.Debug($"API: sensor snapshot failed: {ex.Message}");
            values = SensorSnapshot.Empty.Values;
        }

        var sensors = matrix.Sensors.Select(s => new
        {
            s.Id,
            s.Name,
            s.Kind,
            s.Unit,
            s.ProviderId,
            Value = values.TryGetValue(s.Id, out var v) ? v : (double?)null,
        }).ToList();

        var cpu = await ReadCpuAsync(sensors.Select(s => (s.Name, s.Value))).ConfigureAwait(false);

        await WriteJsonAsync(context.Response, 200, new
        {
            Leds = matrix.Leds,
            Sensors = sensors,
            Fans = _fanController.SnapshotStates(),
            EffectRunning = _effectRunner.IsRunning,
            Cpu = cpu,
        }).ConfigureAwait(false);
    }

    private async Task<object> ReadCpuAsync(IEnumerable<(string Name, double? Value)> sensors)
    {
        try
        {
            if (!await _ccdMonitor.IsAvailableAsync(CancellationToken.None).ConfigureAwait(false))
                return new { Available = false, Reason = _ccdMonitor.UnavailableReason };

            CcdSnapshot snapshot = _ccdMonitor.GetOrSample(CcdMaxAge, CcdTemperatureMapper.Map(sensors));
            return new
            {
                Available = true,
                snapshot.CapturedAt,
                ActiveCcd = snapshot.Activity.CcdIndex,
                Reason = snapshot.Activity.Reason,
                snapshot.Ccds,
            };
        }
        catch (Exception ex)
        {
            return new { Available = false, Reason = ex.Message };
        }
    }

    private async Task HandleFxStartAsync(HttpListenerContext context)
    {
        FxStartRequest? body;
        try { body = await JsonSerializer.DeserializeAsync<FxStartRequest>(context.Request.InputStream, JsonOptions).ConfigureAwait(false); }
        catch (JsonException ex)
        {
            await WriteJsonAsync(context.Response, 400, new { error = "invalid JSON: " + ex.Message }).ConfigureAwait(false);
            return;
        }

        // EffectRegistry wins over the host catalogue, as in the effect editor.
        var effect = EffectRegistry.Find(body?.Effect) ?? HostEffectCatalog.Find(body?.Effect);
        if (effect == null)
        {
            await WriteJsonAsync(context.Response, 400, new { error = $"unknown effect '{body?.Effect}'" }).ConfigureAwait(false);
            return;
        }

        RgbColor color = RgbColor.White;
        if (body!.Color != null)
        {
            try { color = RgbColor.FromHex(body.Color); }
            catch (ArgumentException ex)
            {
                await WriteJsonAsync(context.Response, 400, new { error = ex.Message }).ConfigureAwait(false);
                return;
            }
        }

        var targets = (_detector.Latest ?? CapabilityMatrix.Empty).Leds
            .Where(d => _fxProviderIds.Contains(d.ProviderId) && d.LedCount > 0)
            .ToArray();
        if (targets.Length == 0)
        {
            await WriteJsonAsync(context.Response, 409, new { error = "no controllable LED devices detected" }).ConfigureAwait(false);
            return;
        }

        // Same ranges as the effect editor: speed 0.1..5, brightness 0..1.
        var ctx = new EffectContext(
            color,
            Math.Clamp(body.Speed ?? EffectContext.Default.Speed, 0.1, 5.0),
            Math.Clamp(body.Brightness ?? EffectContext.Default.Brightness, 0.0, 1.0),
            null);
        try
        {
            _effectRunner.Start(targets, effect, ctx);
        }
        catch (InvalidOperationException ex)
        {
            // Devices from an outdated discovery, or the runner is already disposed.
            await WriteJsonAsync(context.Response, 409, new { error = ex.Message }).ConfigureAwait(false);
            return;
        }

        AppLogger.Info($"API: fx '{effect.Id}' gestartet auf {targets.Length} Geräten.");
        await WriteJsonAsync(context.Response, 200,
            new { Effect = effect.Id, effect.Name, Devices = targets.Length, Running = _effectRunner.IsRunning }).ConfigureAwait(false);
    }

    private async Task HandleFxStopAsync(HttpListenerContext context)
    {
        _effectRunner.Stop();
        AppLogger.Info("API: fx gestoppt.");
        await WriteJsonAsync(context.Response, 200, new { Running = _effectRunner.IsRunning }).ConfigureAwait(false);
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        response.Close();
    }

    public void Dispose()
    {
        HttpListener? listener;
        Task? loop;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            listener = _listener;
            loop = _acceptLoop;
            _listener = null;
            _acceptLoop = null;
        }

        try { listener?.Close(); }
        catch (Exception ex) { AppLogger.Warn($"API: listener close failed: {ex.Message}"); }
        // Closing ends GetContextAsync, so the loop finishes promptly.
        try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* loop faults are irrelevant at shutdown */ }
        AppLogger.Info("API: stopped.");
    }

    private sealed record FxStartRequest(string? Effect, string? Color, double? Speed, double? Brightness);
}
