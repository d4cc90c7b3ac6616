/*
 * Keeps a Home Assistant MQTT session alive for the app. A background loop connects to the broker
 * and builds entities from the hardware capability matrix. It then publishes discovery and state,
 * routes incoming commands to the LED and fan controllers, and waits until the connection drops,
 * the device list changes or the loop is cancelled. Settings changes run one at a time on a
 * continuation chain, and each one stops the loop and may start a fresh one. `_gate` guards the
 * settings, run task and token, generation counter and disposed flag, while all network work runs
 * outside the lock.
 */
using LedProjekt.App.FanControl;
using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Owns the MQTT connection loop, entity publishing and command routing.
/// Built on dependencies that live for the whole app session; reconnects
/// automatically with exponential backoff (2s → 30s) on broker loss and
/// restarts when <see cref="ApplySettings"/> is called.
/// Pattern follows <see cref="FanControl.FanController"/> (Start /
/// ApplySettings / StatusChanged / IDisposable).
/// </summary>
public sealed class HomeAssistantBridge : IDisposable
{
    /// <summary>
    /// How long a session waits for the detector's first matrix before it falls back to a direct
    /// hardware scan.
    /// </summary>
    private static readonly TimeSpan FirstMatrixTimeout = TimeSpan.FromSeconds(20);
    private const int InitialBackoffMs = 2000;
    /// <summary>
    /// After each failed or ended session the delay doubles: 2000, 4000, 8000, 16000, then it stays
    /// at 30000 until a connect succeeds.
    /// </summary>
    private const int MaxBackoffMs = 30000;

    private readonly Lock _gate = new();
    private readonly CapabilityDetector _detector;
    private readonly Services.LedController _ledController;
    private readonly OpenRgbLedProvider _openRgb;
    private readonly AsusAuraDirectLedProvider _auraDirect;
    private readonly FanController _fanController;
    private readonly ISensorProvider _sensorProvider;
    private readonly string _swVersion;

    private HomeAssistantSettings _settings;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    /// <summary>
    /// Each ApplySettings call appends to this chain, so stop/start sequences run one after another
    /// and never overlap.
    /// </summary>
    private Task _applyChain = Task.CompletedTask;
    /// <summary>
    /// Raised on every ApplySettings call; queued work compares its own number against it to skip
    /// stale requests.
    /// </summary>
    private int _applyGeneration;
    private bool _disposed;

    public string Status { get; private set; } = "Inaktiv";

    public event Action<string>? StatusChanged;

    public HomeAssistantBridge(
        CapabilityDetector detector, OpenRgbLedProvider openRgb,
        AsusAuraDirectLedProvider auraDirect, FanController fanController,
        ISensorProvider sensorProvider, HomeAssistantSettings settings,
        Services.LedController ledController)
    {
        _detector = detector;
        _ledController = ledController;
        _openRgb = openRgb;
        _auraDirect = auraDirect;
        _fanController = fanController;
        _sensorProvider = sensorProvider;
        _settings = settings;
        // Falls back to a fixed string when the executing assembly carries no version.
        _swVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0";
    }

    /// <summary>Start the connection loop (returns immediately). No-op when
    /// already disabled-in-settings or already running.</summary>
    public void Start()
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (_disposed || !_settings.Enabled) return;
            // Only a loop that is still running blocks a new start; a finished task is simply
            // replaced.
            if (_runTask is { IsCompleted: false }) return;
            _runCts = new CancellationTokenSource();
            ct = _runCts.Token;
            // The token is captured inside the lock, so the loop never reads `_runCts` after
            // StopBlocking has cleared it.
            _runTask = Task.Run(() => RunAsync(ct));
        }
        AppLogger.Info("HA: bridge starting.");
    }

    /// <summary>Stop the current loop (if any) and, when the new settings say
    /// "enabled", start it again. The work is queued in the background; only
    /// the most recent call is applied.</summary>
    public void ApplySettings(HomeAssistantSettings settings)
    {
        int generation;
        lock (_gate)
        {
            _settings = settings;
            // Example: three quick calls queue generations 1, 2 and 3; the first two find
            // `_applyGeneration` already at 3 and return, so only generation 3 restarts the loop.
            generation = ++_applyGeneration;
            // TaskScheduler.Default keeps the blocking stop off the caller's context, such as a UI
            // thread. TaskContinuationOptions.None lets the next step run even if an earlier one
            // faulted.
            _applyChain = _applyChain.ContinueWith(
                _ => ApplySettingsCore(settings, generation),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void ApplySettingsCore(HomeAssistantSettings settings, int generation)
    {
        lock (_gate)
        {
            if (generation != _applyGeneration)
            {
                return;
            }
        }

        // Blocks a pool thread for up to six seconds while the old loop runs its cleanup.
        StopBlocking();
        if (settings.Enabled) Start();
        else SetStatus("Inaktiv");
    }

    private void StopBlocking()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            cts = _runCts;
            task = _runTask;
            // The fields are cleared under the lock so a following Start sees no running task and
            // creates a new loop.
            _runTask = null;
            _runCts = null;
        }
        try { cts?.Cancel(); } catch { }
        // The wait is bounded and swallows exceptions; the token source is disposed even if the
        // loop has not finished by then.
        try { task?.Wait(TimeSpan.FromSeconds(6)); } catch { }
        cts?.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var backoffMs = InitialBackoffMs;
        while (!ct.IsCancellationRequested)
        {
            HomeAssistantSettings settings;
            // Snapshot so one session uses a consistent set of values even if ApplySettings swaps
            // `_settings` mid-session.
            lock (_gate) settings = _settings;

            MqttConnection? connection = null;
            CommandRouter? router = null;
            StatePublisher? state = null;
            Action? devicesChanged = null;
            HaEntityRegistry? registry = null;
            DiscoveryPublisher? discovery = null;

            try
            {
                SetStatus($"Verbinde mit {settings.BrokerHost}:{settings.BrokerPort} …");

                var baseId = HaTopics.ResolveBaseId(settings.BaseTopic, Environment.MachineName);
                var topics = new HaTopics(settings.DiscoveryPrefix, baseId);
                var deviceName = string.IsNullOrWhiteSpace(settings.DeviceName)
                    ? Environment.MachineName
                    : settings.DeviceName;

                var config = new MqttConnectionConfig(
                    settings.BrokerHost, settings.BrokerPort, settings.Username,
                    settings.Password, settings.UseTls, baseId, topics.Availability);

                connection = new MqttConnection(config);

                // May take up to FirstMatrixTimeout, or longer if the fallback scan runs, before
                // any broker traffic happens.
                var matrix = await AcquireDiscoveryMatrixAsync(ct).ConfigureAwait(false);
                registry = HaEntityRegistry.Build(
                    matrix, settings, _openRgb, topics, deviceName, _swVersion);

                router = new CommandRouter(registry, _openRgb, _auraDirect, _fanController, _ledController);
                state = new StatePublisher(connection, topics, router, _fanController, _sensorProvider, registry, 5000);
                discovery = new DiscoveryPublisher(connection, topics);

                // RunContinuationsAsynchronously keeps the loop's cleanup from running inline on
                // the thread that raises the device or disconnect event.
                var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                devicesChanged = () => disconnected.TrySetResult();
                _ledController.DevicesChanged += devicesChanged;

                // When the matrix in use is no longer the detector's current one, the session is
                // marked to end right after setup, so the next iteration rebuilds the entities
                // from current hardware.
                if (!ReferenceEquals(matrix, _detector.Latest))
                    disconnected.TrySetResult();

                // Handlers are attached before ConnectAsync, so messages and state changes that
                // arrive during setup are not missed.
                connection.MessageReceived += msg => router.HandleAsync(msg, topics, ct);
                connection.Disconnected += () => { disconnected.TrySetResult(); return Task.CompletedTask; };
                router.LightStateChanged += light => state.PublishLightAsync(light, false);
                router.SelectStateChanged += select => state.PublishSelectAsync(select);

                // Order matters: connect, mark the device online (retained), subscribe to
                // commands, announce entities, publish full state, then start periodic sensor
                // updates.
                await connection.ConnectAsync(ct).ConfigureAwait(false);
                await connection.PublishRetainedAsync(topics.Availability, HaTopics.PayloadOnline, ct).ConfigureAwait(false);
                await connection.SubscribeAsync(topics.CommandWildcard, ct).ConfigureAwait(false);
                await discovery.PublishDiscoveryAsync(registry, ct).ConfigureAwait(false);
                await state.PublishAllAsync(ct).ConfigureAwait(false);
                state.StartSensorLoop();

                SetStatus("Verbunden (" + deviceName + ").");
                AppLogger.Info($"HA: connected as device '{deviceName}' (base {baseId}).");
                // Backoff resets only after the whole setup has succeeded.
                backoffMs = InitialBackoffMs;

                // Returns on disconnect or device change. Cancellation throws
                // OperationCanceledException, caught below, and the wait leaves no registration
                // on the loop token behind.
                await disconnected.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // shutting down or settings change — handled below
            }
            catch (Exception ex)
            {
                AppLogger.Warn("HA: connection attempt failed: " + ex.Message);
                SetStatus($"Getrennt – neuer Versuch in {backoffMs / 1000}s …");
            }
            finally
            {
                if (devicesChanged != null)
                    _ledController.DevicesChanged -= devicesChanged;

                state?.StopSensorLoop();

                // A restart by ApplySettings removes this session's entities, so the next session
                // exposes only what the new settings allow. Dispose and a dropped connection keep them.
                bool restart;
                // True only when the cancellation came from ApplySettings with the bridge still
                // enabled, not from Dispose or from disabling it.
                lock (_gate) restart = ct.IsCancellationRequested && !_disposed && _settings.Enabled;
                if (restart && connection is { IsConnected: true } && discovery != null && registry != null)
                {
                    // The loop token is already cancelled at this point, so the cleanup publish
                    // uses CancellationToken.None.
                    try { await discovery.ClearDiscoveryAsync(registry, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex) { AppLogger.Warn("HA: clearing discovery failed: " + ex.Message); }
                }

                // Disconnects with the offline payload.
                if (connection != null)
                    await connection.DisconnectAsync(HaTopics.PayloadOffline).ConfigureAwait(false);

                router?.Dispose();
                state?.Dispose();
                connection?.Dispose();
            }

            if (ct.IsCancellationRequested) break;
            // The delay watches the token, so a stop during backoff ends the loop at once.
            try { await Task.Delay(backoffMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            backoffMs = Math.Min(backoffMs * 2, MaxBackoffMs);
            connection = null;
            devicesChanged = null;
        }
        // Reads the current settings, so a loop stopped by disabling reports "Inaktiv" and any
        // other end reports "Getrennt.".
        SetStatus(_settings.Enabled ? "Getrennt." : "Inaktiv");
        AppLogger.Info("HA: bridge loop ended.");
    }

    private async Task<CapabilityMatrix> AcquireDiscoveryMatrixAsync(CancellationToken ct)
    {
        // Reuses the detector's latest matrix when one exists, with no waiting.
        var current = _detector.Latest;
        if (current != null)
            return current;

        try
        {
            return await _detector.FirstMatrixAsync.WaitAsync(FirstMatrixTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            AppLogger.Warn(
                $"HA: app hardware discovery not ready after {FirstMatrixTimeout.TotalSeconds:0}s — " +
                "running a direct scan for HA discovery (fallback).");
            // Fallback: runs the detector through the LED controller's discovery and uses the LED
            // part of the result as the matrix.
            return await _ledController.DiscoverAsync(() => _detector.RunAsync(ct), result => result.Leds, ct)
                .ConfigureAwait(false);
        }
    }

    private void SetStatus(string status)
    {
        // StatusChanged fires on whichever thread calls SetStatus, usually a loop pool thread, so
        // subscribers must marshal to the UI themselves.
        Status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>One-off connection test for the settings UI (see
    /// <see cref="MqttConnection.TestAsync"/>). Resolves the effective base id
    /// (Auto → machine name) and uses it with a "_test" suffix as client id.</summary>
    public static Task<(bool Ok, string Message)> TestConnectionAsync(
        HomeAssistantSettings settings, CancellationToken ct)
    {
        var baseId = HaTopics.ResolveBaseId(settings.BaseTopic, Environment.MachineName);
        var topics = new HaTopics(settings.DiscoveryPrefix, baseId);
        // The "_test" suffix keeps the test from sharing the running bridge's client id. An MQTT
        // broker drops an existing session when another client connects with the same id.
        var config = new MqttConnectionConfig(
            settings.BrokerHost, settings.BrokerPort, settings.Username,
            settings.Password, settings.UseTls, baseId + "_test", topics.Availability);
        return MqttConnection.TestAsync(config, ct);
    }

    public void Dispose()
    {
        // The flag makes later Start calls and the loop's restart check back off. Queued
        // ApplySettings work is not awaited here.
        if (_disposed) return;
        _disposed = true;
        StopBlocking();
    }
}
