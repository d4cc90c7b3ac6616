using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.App.FanControl;
using LedProjekt.App.Logging;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Effects;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Publishes retained state for every light/select/sensor entity and polls sensors on a timer
/// so a Home Assistant restart always sees a populated MQTT state.
/// </summary>
public sealed class StatePublisher : IDisposable
{
    /// <summary>Sensor delta a value must reach (degrees Celsius) to be re-published.</summary>
    private const double SensorChangeThresholdC = 0.1;

    /// <summary>Every Nth sensor tick re-publishes all sensors, changed or not.</summary>
    private const int HeartbeatEveryNTicks = 6;

    private readonly MqttConnection _connection;
    private readonly HaTopics _topics;
    private readonly CommandRouter _router;
    private readonly FanController? _fanController;
    private readonly ISensorProvider _sensorProvider;
    private readonly int _sensorIntervalMs;
    private readonly HaEntityRegistry _registry;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _tick;
    private bool _disposed;
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds the last successfully published payload per light ObjectId. PublishLightAsync uses it
    /// to skip unchanged states when onlyChanges is set.
    /// </summary>
    private readonly Dictionary<string, string> _lastLightPayload = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the baseline per SensorId. It moves only when a value is published, so slow drift
    /// still adds up: 45.0 → 45.05 is skipped, and a later 45.12 is published because it is
    /// compared with 45.0.
    /// </summary>
    private readonly Dictionary<string, double> _lastSensorValue = new(StringComparer.Ordinal);

    public StatePublisher(MqttConnection connection, HaTopics topics, CommandRouter router,
        FanController? fanController, ISensorProvider sensorProvider, HaEntityRegistry registry,
        int sensorIntervalMs = 5000)
    {
        _connection = connection;
        _topics = topics;
        _router = router;
        _fanController = fanController;
        _sensorProvider = sensorProvider;
        _registry = registry;
        _sensorIntervalMs = sensorIntervalMs;
    }

    /// <summary>Publishes every light and select, then forces a full sensor publish.</summary>
    public async Task PublishAllAsync(CancellationToken ct)
    {
        foreach (var light in _registry.Lights)
            await PublishLightAsync(light, onlyChanges: false).ConfigureAwait(false);

        foreach (var select in _registry.Selects)
            await PublishSelectAsync(select).ConfigureAwait(false);

        // With the baselines cleared and force set, every sensor found in the snapshot is
        // published and becomes the new baseline.
        using (_gate.EnterScope())
            _lastSensorValue.Clear();

        await PublishSensorsAsync(force: true, ct).ConfigureAwait(false);
    }

    /// <summary>Publishes one light's state; with <paramref name="onlyChanges"/> unchanged payloads are skipped.</summary>
    public async Task PublishLightAsync(HaLightEntity light, bool onlyChanges = false)
    {
        var state = _router.GetLightState(light.ObjectId);
        var payload = HaJson.Serialize(state);

        using (_gate.EnterScope())
        {
            // The lock scope cannot span an await, so the check and the cache update are separate
            // locked sections around the publish.
            if (onlyChanges && _lastLightPayload.GetValueOrDefault(light.ObjectId) == payload)
                return;
        }

        // The cache is updated only after a successful publish, so a failed or disconnected
        // attempt is retried on the next loop tick.
        if (await SafePublishAsync(_topics.State(HaTopics.ComponentLight, light.ObjectId), payload).ConfigureAwait(false))
        {
            using (_gate.EnterScope())
                _lastLightPayload[light.ObjectId] = payload;
        }
    }

    /// <summary>Publishes the current mode label of one fan select.</summary>
    public async Task PublishSelectAsync(HaSelectEntity select)
    {
        var label = SelectStateLabel(select, _registry);
        await SafePublishAsync(_topics.State(HaTopics.ComponentSelect, select.ObjectId), label).ConfigureAwait(false);
    }

    /// <summary>
    /// Mode label for a select: the fan's own mode, or for the master select the common mode of
    /// all fans (the first one if they differ). Without fan control the last option is reported.
    /// </summary>
    private string SelectStateLabel(HaSelectEntity select, HaEntityRegistry registry)
    {
        if (_fanController is null)
            return FanModeOptions.Options[^1];
        if (!select.IsMaster && select.FanId is not null)
            return FanModeOptions.ToLabel(_fanController.GetProfile(select.FanId).Mode);
        var modes = registry.Selects
            .Where(s => !s.IsMaster && s.FanId is not null)
            .Select(s => FanModeOptions.ToLabel(_fanController.GetProfile(s.FanId!).Mode))
            .Distinct()
            .ToList();
        // One distinct mode gives that mode. Several modes give the first select's mode. No fan
        // selects give Options[0].
        return modes.Count == 1 ? modes[0] : modes.FirstOrDefault() ?? FanModeOptions.Options[0];
    }

    /// <summary>Starts the background sensor/light polling loop unless it is already running.</summary>
    public void StartSensorLoop()
    {
        using (_gate.EnterScope())
        {
            // A loop that is still running is kept. A completed, faulted or cancelled loop is
            // replaced.
            if (_loop is { IsCompleted: false })
                return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The token is captured here so the loop never reads _cts, which StopSensorLoop sets
            // to null.
            _loop = Task.Run(() => SensorLoopAsync(token));
        }
    }

    /// <summary>Signals the polling loop to stop and waits up to 2 s for it to finish.</summary>
    public void StopSensorLoop()
    {
        CancellationTokenSource? cts;
        Task? loop;
        // Fields are swapped under the lock, but cancel and wait run outside it, because the loop
        // takes _gate in PublishLightAsync and would block until the 2 s timeout.
        using (_gate.EnterScope())
        {
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
        }
        try { cts?.Cancel(); } catch { /* ignore */ }
        try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* best effort */ }
        cts?.Dispose();
    }

    private async Task SensorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // While disconnected the loop skips publishing but keeps ticking, so it resumes
                // without a restart.
                if (_connection.IsConnected)
                {
                    foreach (var light in _registry.Lights)
                        await PublishLightAsync(light, onlyChanges: true).ConfigureAwait(false);
                    await PublishSensorsAsync(force: false, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"HA: sensor publish failed: {ex.Message}");
            }

            try
            {
                await Task.Delay(_sensorIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Publishes sensor values that changed noticeably, or all of them on force/heartbeat.</summary>
    private async Task PublishSensorsAsync(bool force, CancellationToken ct)
    {
        if (_registry.Sensors.Count == 0)
            return;

        var heartbeat = force;
        using (_gate.EnterScope())
        {
            // Only non-forced ticks count. With the default 5000 ms interval, every sixth tick (30
            // s) republishes all sensors.
            if (!force && ++_tick >= HeartbeatEveryNTicks)
            {
                _tick = 0;
                heartbeat = true;
            }
        }

        var snapshot = await _sensorProvider.GetSnapshotAsync(ct).ConfigureAwait(false);
        foreach (var sensor in _registry.Sensors)
        {
            // A sensor missing from the snapshot is skipped and keeps its old baseline.
            if (!snapshot.Values.TryGetValue(sensor.SensorId, out var value))
                continue;

            bool changed;
            using (_gate.EnterScope())
            {
                changed = !_lastSensorValue.TryGetValue(sensor.SensorId, out var last)
                    || Math.Abs(last - value) >= SensorChangeThresholdC;
            }

            if (changed || heartbeat)
            {
                // Invariant culture with one decimal gives "45.1" under every locale, never
                // "45,1".
                var payload = value.ToString("0.0", CultureInfo.InvariantCulture);
                // As with lights, the baseline moves only after a successful publish, so a failed
                // or disconnected attempt is retried on the next tick.
                if (await SafePublishAsync(_topics.State(HaTopics.ComponentSensor, sensor.ObjectId), payload).ConfigureAwait(false))
                {
                    using (_gate.EnterScope())
                        _lastSensorValue[sensor.SensorId] = value;
                }
            }
        }
    }

    /// <summary>Publishes retained; returns false when disconnected or the publish failed.</summary>
    private async Task<bool> SafePublishAsync(string topic, string payload)
    {
        if (!_connection.IsConnected)
            return false;
        try
        {
            await _connection.PublishRetainedAsync(topic, payload, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"HA: publish to {topic} skipped: {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only the loop is stopped. The connection passed in is not disposed here.
        StopSensorLoop();
    }
}
