/*
 * Keeps one colour state per LED device, keyed by provider ID and device ID, and drives each
 * device with a single solid colour through its provider. Every change and every paint runs while
 * holding one semaphore, so user actions and the background render loop never write to a device at
 * the same time. Direct setters change a target, publish a snapshot for the UI and paint once with
 * force. StartEffectAsync marks targets as effect-driven and starts the loop once; the loop then
 * ticks each effect and sends only changed colours. Discovery replaces the accepted device set and
 * clears all state, restoring the previous state if discovery throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Effects;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.Services;

public sealed class LedController : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Mutable per-device state; every read and write of it happens while _gate is held.
    /// </summary>
    private sealed class TargetState
    {
        public TargetState(LedDevice device)
        {
            Device = device;
            // At least one slot, so Buffer[0] can be indexed even for a device that reports zero
            // LEDs.
            Buffer = new RgbColor[Math.Max(device.LedCount, 1)];
            Context = EffectContext.Default;
            // Modes in use are "static", "off", "effect", "paused", "hardware" or any mode string
            // passed to WriteHardwareAsync.
            Mode = "static";
        }

        public LedDevice Device { get; }
        public RgbColor[] Buffer { get; }
        public EffectContext Context { get; set; }
        public string Mode { get; set; }
        public IEffect? Effect { get; set; }
        public string? HardwareEffect { get; set; }
        public Func<double?>? Temperature { get; set; }
        /// <summary>
        /// Stopwatch timestamp; Tick receives the time elapsed since it, so every StartEffectAsync
        /// restarts the animation at zero.
        /// </summary>
        public long Started { get; set; }
        /// <summary>
        /// Last colour the provider accepted; null makes the next render tick send unconditionally.
        /// </summary>
        public RgbColor? LastSent { get; set; }
    }

    /// <summary>Provider ID of Aura DIRECT devices. While an effect runs on one of them,
    /// the render loop ticks more slowly than for the other providers.</summary>
    internal const string AuraDirectProviderId = "asus-aura-direct";

    /// <summary>
    /// Single permit: all access to _targets and _hosted and every provider write happen while it
    /// is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<string, ILedProvider?> _resolve;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Dictionary<string, TargetState> _targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Concurrent because GetState and IsRunning read it without taking the gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, LedState> _published = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the first discovery, and then any device is accepted; the set compares by
    /// reference, so an equal device object from an older discovery is still rejected.
    /// </summary>
    private volatile HashSet<LedDevice>? _devices;
    /// <summary>
    /// Created once by the first StartEffectAsync and ended only by the shutdown token.
    /// </summary>
    private Task? _loop;
    private volatile bool _disposed;
    /// <summary>
    /// Hosted effects whose OnStarted has run; compared by reference, so two equal instances are
    /// hosted separately.
    /// </summary>
    private readonly HashSet<IEffect> _hosted = new(ReferenceEqualityComparer.Instance);

    public LedController(Func<string, ILedProvider?> resolve, Action<string> log)
    {
        _resolve = resolve;
        _log = log;
    }

    /// <summary>True while at least one device is really rotating on a script
    /// effect (not merely a pending setting).</summary>
    public bool IsRunning => _published.Values.Any(s => s.Mode == "effect");

    /// <summary>Authoritative UI state. Devices from an outdated discovery get no state. _devices is
    /// read once, since a failed discovery may set it back to null meanwhile.</summary>
    public LedState? GetState(LedDevice device)
        => _devices is not { } devices || devices.Contains(device)
            ? _published.GetValueOrDefault(Key(device))
            : null;

    public event Action? DevicesChanged;
    /// <summary>
    /// For provider "p" and ID "1" the key is "p|1".
    /// </summary>
    private static string Key(LedDevice device) => device.ProviderId + "|" + device.Id;

    public Task SetStaticAsync(LedDevice device, RgbColor color, double? brightness = null, CancellationToken ct = default)
        => ChangeAsync(device, state =>
        {
            // A null brightness keeps the current brightness, and only the base colour changes.
            state.Context = state.Context with
            {
                BaseColor = color,
                Brightness = brightness is double b ? b : state.Context.Brightness
            };
            // Clearing the effect takes the target out of the render loop; SyncHostedEffects in
            // ChangeAsync then stops a hosted effect that no target uses any more.
            state.Effect = null;
            state.Mode = "static";
        }, ct);

    /// <summary>Turns the device off (clears the effect and paints black).</summary>
    public Task SetOffAsync(LedDevice device, CancellationToken ct = default)
        => ChangeAsync(device, state =>
        {
            state.Effect = null;
            state.Mode = "off";
        }, ct);

    /// <summary>New color at the current brightness; a script effect rides along with the color.
    /// <paramref name="initialBrightness"/> only applies when no state exists yet.</summary>
    public Task UpdateColorAsync(LedDevice device, RgbColor color,
                                 double? initialBrightness = null, CancellationToken ct = default)
        => ChangeAsync(device, state =>
        {
            // The running effect and its mode are kept, so an effect continues with the new base
            // colour.
            state.Context = state.Context with { BaseColor = color };
            if (state.Mode is "off" or "hardware" or "paused")
                state.Mode = "static";
        }, ct, initialBrightness);

    /// <summary>
    /// Out-of-range values are clamped, e.g. speed 7 becomes 5 and brightness -0.2 becomes 0.
    /// </summary>
    public Task UpdateParametersAsync(LedDevice device, double speed, double brightness, CancellationToken ct = default)
        => ChangeAsync(device, state => state.Context = state.Context with
        {
            Speed = Math.Clamp(speed, 0.1, 5),
            Brightness = Math.Clamp(brightness, 0, 1)
        }, ct);

    /// <summary>
    /// Shared path for the direct setters; GetTarget validates the device, so a disposed controller
    /// or a stale device throws before anything changes.
    /// </summary>
    private async Task ChangeAsync(LedDevice device, Action<TargetState> change,
                                   CancellationToken ct, double? initialBrightness = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            TargetState state = GetTarget(device);

            // Applies only when the device has no published state yet. A first UpdateColorAsync
            // with 0.4 sets brightness 0.4, and later calls ignore it. It applies again after a
            // discovery has cleared _published.
            if (initialBrightness is double reapply && !_published.ContainsKey(Key(device)))
                state.Context = state.Context with
                {
                    Brightness = Math.Clamp(reapply, 0, 1)
                };

            change(state);

            // Runs before the paint so a hosted effect gets OnStarted before its first Tick.
            SyncHostedEffects();
            Publish(state);
            // force sends the colour even when it equals LastSent. The gate stays held until the
            // provider write finishes, so the render loop cannot overwrite it, and a write error
            // reaches the caller.
            await Task.Run(() => PaintAsync(state, ct, force: true), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StartEffectAsync(IEnumerable<LedDevice> devices, IEffect effect, EffectContext context,
                                       Func<double?>? temperature = null, CancellationToken ct = default)
    {
        // The caller's sequence is enumerated once, before waiting on the gate.
        LedDevice[] snapshot = devices.ToArray();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Every device is checked before any is changed, so one stale device leaves all
            // targets untouched.
            foreach (LedDevice device in snapshot) Validate(device);
            foreach (LedDevice device in snapshot)
            {
                TargetState state = GetTarget(device);
                state.Effect = effect;
                state.Mode = "effect";
                // Replaces the whole context, including base colour and brightness.
                state.Context = context;
                state.Temperature = temperature;
                state.Started = Stopwatch.GetTimestamp();
                state.LastSent = null;
                Publish(state);
            }
            SyncHostedEffects();
            // Started with CancellationToken.None; the loop stops only through _shutdown in
            // DisposeAsync.
            _loop ??= Task.Run(RenderAsync, CancellationToken.None);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only effect-driven targets are touched, and nothing is painted; static and off
            // targets keep their state.
            foreach (TargetState state in _targets.Values)
            {
                if (state.Effect is not null)
                {
                    state.Effect = null;
                    state.Mode = "paused";  // the device keeps its last color — no flash
                    Publish(state);
                }
            }
            SyncHostedEffects();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Device driven by its own firmware code (rainbow/candle). Takes effect
    /// immediately via write and becomes effect-managed again through any
    /// device/color action.
    /// <paramref name="context"/> (if set) replaces the target state before publishing.</summary>
    public async Task WriteHardwareAsync(IEnumerable<LedDevice> devices, Func<Task> write,
        string mode = "hardware", bool includeSiblingZones = false,
        string? effectId = null, EffectContext? context = null,
        CancellationToken ct = default)
    {
        LedDevice[] snapshot = devices.ToArray();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            foreach (LedDevice device in snapshot) Validate(device);
            // Sibling zones share the part of the ID before the first ':' under the same provider.
            // Selecting "dev:1" also pulls in a known target "dev:2". Only devices that already
            // have a target are added.
            if (includeSiblingZones)
            {
                HashSet<string> groups = snapshot.Select(d => d.ProviderId + "|" + d.Id.Split(':')[0])
                    .ToHashSet(StringComparer.Ordinal);
                snapshot = snapshot.Concat(_targets.Values.Select(s => s.Device)
                        .Where(d => groups.Contains(d.ProviderId + "|" + d.Id.Split(':')[0])))
                    .Distinct().ToArray();
            }
            foreach (LedDevice device in snapshot)
            {
                TargetState state = GetTarget(device);
                state.Effect = null;
                state.Mode = mode;
                state.HardwareEffect = effectId;
                // Without a context, the previous context is kept, so later setters resume from
                // it.
                if (context is not null) state.Context = context;
                Publish(state);
            }
            SyncHostedEffects();
            // The state is published before the write runs. The gate is held throughout, so no
            // render tick repaints over the firmware effect. If the write throws, the hardware
            // state stays published.
            await Task.Run(write, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs the discovery with the gate held, so no paint or change overlaps it.
    /// </summary>
    public async Task<T> DiscoverAsync<T>(Func<Task<T>> discover,
                                          Func<T, IReadOnlyList<LedDevice>> devices,
                                          CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        bool rediscovered = false;
        // The previous device set and a copy of the targets are taken before clearing, for the
        // restore in the catch block.
        HashSet<LedDevice>? previousDevices = _devices;
        var previousTargets = new Dictionary<string, TargetState>(_targets, StringComparer.Ordinal);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // During discovery the set is empty, so Validate rejects every device and GetState
            // returns null.
            _devices = new(ReferenceEqualityComparer.Instance);
            _targets.Clear();
            _published.Clear();
            // With _targets empty, this stops every hosted effect.
            SyncHostedEffects();
            T result = await Task.Run(discover, ct).ConfigureAwait(false);
            _devices = new(devices(result), ReferenceEqualityComparer.Instance);
            rediscovered = true;
            return result;
        }
        catch
        {
            // Any failure, cancellation included, restores the previous devices and targets,
            // republishes them and restarts their hosted effects.
            _devices = previousDevices;
            foreach ((string key, TargetState state) in previousTargets)
            {
                _targets[key] = state;
                Publish(state);
            }
            SyncHostedEffects();
            throw;
        }
        finally
        {
            _gate.Release();
            // Raised after the gate is released and only after a successful discovery, so handlers
            // can call back into the controller.
            if (rediscovered) DevicesChanged?.Invoke();
        }
    }

    private void Validate(LedDevice device)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A null device set, before the first discovery, accepts any device.
        if (_devices is not null && !_devices.Contains(device))
            throw new InvalidOperationException("LED-Gerät stammt aus einer veralteten Erkennung. Bitte das Gerät erneut auswählen.");
    }

    private TargetState GetTarget(LedDevice device)
    {
        Validate(device);
        string key = Key(device);
        if (!_targets.TryGetValue(key, out TargetState? state))
        {
            state = new TargetState(device);
            _targets.Add(key, state);
        }
        return state;
    }

    /// <summary>
    /// The effect ID in the snapshot is the firmware effect ID only for mode "hardware"; otherwise
    /// it is the script effect's ID, or null when no effect is set.
    /// </summary>
    private void Publish(TargetState state)
        => _published[Key(state.Device)] = new(state.Context.BaseColor, state.Context.Brightness, state.Context.Speed,
            state.Mode, state.Mode == "hardware" ? state.HardwareEffect : state.Effect?.Id);

    /// <summary>Hosted effects are started when the first device uses them and
    /// stopped once no device uses them any more.</summary>
    private void SyncHostedEffects()
    {
        // Hosted effects that at least one target currently references.
        var needed = _targets.Values.Select(s => s.Effect)
            .OfType<FxControl.IHostedEffect>().Cast<IEffect>().ToHashSet(ReferenceEqualityComparer.Instance);
        // Copied first because _hosted is modified inside the loop; stop errors are logged, so one
        // failing effect does not abort the sync.
        foreach (IEffect stale in _hosted.Where(e => !needed.Contains(e)).ToArray())
        {
            _hosted.Remove(stale);
            try { ((FxControl.IHostedEffect)stale).OnStopped(); }
            catch (Exception ex) { _log("[FX] Stop: " + ex.Message); }
        }
        foreach (IEffect fresh in needed)
        {
            // Add returns false for an effect that is already hosted, so OnStarted runs once per
            // hosting period.
            if (!_hosted.Add(fresh)) continue;
            try { ((FxControl.IHostedEffect)fresh).OnStarted(); }
            catch (Exception ex) { _log("[FX] Start: " + ex.Message); }
        }
    }

    /// <summary>
    /// Each pass holds the gate for all paints and releases it before the delay, giving direct
    /// changes a turn between ticks.
    /// </summary>
    private async Task RenderAsync()
    {
        CancellationToken ct = _shutdown.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool auraDirect = false;
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Aura DIRECT targets with a running effect slow the tick down.
                    auraDirect = _targets.Values.Any(static s =>
                        s.Effect is not null &&
                        string.Equals(s.Device.ProviderId, AuraDirectProviderId, StringComparison.Ordinal));
                    foreach (TargetState state in _targets.Values.Where(s => s.Effect is not null))
                    {
                        // A failing device is logged and skipped; only cancellation from shutdown
                        // ends the loop.
                        try { await PaintAsync(state, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex) { _log("[FX] " + state.Device.Name + ": " + ex.Message); }
                    }
                }
                finally
                {
                    _gate.Release();
                }
                // ~20 Hz for Aura DIRECT effect paint; all other providers ~30 Hz.
                await Task.Delay(auraDirect ? 50 : 33, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Evaluates one effect target and writes its color. <paramref name="force"/> is set
    /// by direct changes: a static context change must take effect even though the
    /// paint result is identical — the value dedupe alone would apply such changes
    /// late or never. Continuous effects do not force and only send changed colors.
    /// </summary>
    private async Task PaintAsync(TargetState state, CancellationToken ct, bool force = false)
    {
        LedDevice device = state.Device;
        // Hardware and paused targets keep whatever the device shows; "off" continues and paints
        // black.
        if (state.Mode is "hardware" or "paused" || device.LedCount <= 0) return;

        EffectContext context = state.Context;
        // Without an effect, the colour is the base colour scaled by brightness.
        RgbColor color = state.Mode == "off" ? RgbColor.Black : ColorMath.Scale(context.BaseColor, context.Brightness);
        if (state.Effect is not null)
        {
            // Temperature-reactive maps look up temperature HERE, once per tick —
            // not via an OnFrame handler, which would have to run with the gate
            // held (reentrant handlers would deadlock on it).
            if (state.Temperature is not null)
                context = context with { TempC = state.Temperature() };
            state.Effect.Tick(device.LedCount, Stopwatch.GetElapsedTime(state.Started), state.Buffer, context);
            // Only the first LED's colour is used, since the provider receives one solid colour.
            color = state.Buffer[0];
        }

        if (!force && state.LastSent == color) return;
        ILedProvider provider = _resolve(device.ProviderId)
            ?? throw new InvalidOperationException($"LED-Provider '{device.ProviderId}' nicht verfügbar.");
        await provider.SetSolidColorAsync(device, color, ct).ConfigureAwait(false);
        // Updated only after a successful write, so a failed write is retried on the next tick.
        state.LastSent = color;
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous shutdown has finished.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // Set first so calls that acquire the gate afterwards throw ObjectDisposedException.
        _disposed = true;
        // The loop is cancelled and awaited before the state is cleared, so no paint is in flight
        // during the clear.
        await _shutdown.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
            await _loop.ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _targets.Clear();
            _published.Clear();
            // With no targets left, this stops every hosted effect.
            SyncHostedEffects();
        }
        finally
        {
            _gate.Release();
        }
        GC.SuppressFinalize(this);
    }
}
