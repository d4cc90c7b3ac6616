using System.Threading;
using LedProjekt.App.FanControl;
using LedProjekt.App.Logging;
using LedProjekt.App.Services;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Effects;
using LedProjekt.Core.FanCurves;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Dispatches inbound HA MQTT commands and owns the HA-tracked view of light state.
///
/// State invariant: for master entities (and for publish only), the state is fanned out
/// to every per-device member so each one reports its actual brightness back to HA.
/// </summary>
public sealed class CommandRouter : IDisposable
{
    private readonly OpenRgbLedProvider _openRgb;
    private readonly LedController _ledController;
    private readonly FanController? _fanController;
    private readonly HaEntityRegistry _registry;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, HaLightState> _lightStates = new(StringComparer.Ordinal);
    private bool _disposed;

    // Flash pulse timing: 150 ms on/off → ~3.3 Hz, the sweet spot for a "flash"
    // alert that stays human-visible without feeling epileptic. Non-persistent
    // blink (a long flash) runs 4 pulses ≈ 1.2 s which covers long door-open cases.
    private const int PulseIntervalMs = 150;
    private const string FlashEffectId = "ha-flash";

    public event Func<HaLightEntity, Task>? LightStateChanged;
    public event Func<HaSelectEntity, Task>? SelectStateChanged;

    public CommandRouter(HaEntityRegistry registry, OpenRgbLedProvider openRgb,
        AsusAuraDirectLedProvider? auraDirect, FanController? fanController, LedController ledController)
    {
        _registry = registry;
        _openRgb = openRgb;
        _ledController = ledController;
        _fanController = fanController;
    }
    /// <summary>
    /// Current HA-facing state for a light entity: the hardware effect state wins over the
    /// local cache, otherwise whatever the last published state set was, otherwise OFF.
    /// </summary>
    public HaLightState GetLightState(string objectId)
    {
        var entity = _registry.Lights.FirstOrDefault(l => l.ObjectId == objectId);
        // A master entity has no Device of its own, so the hardware state of the first light that
        // has one stands in for it.
        var device = entity?.Device ?? (entity?.IsMaster == true
            ? _registry.Lights.Where(l => l.Device != null).Select(l => l.Device).FirstOrDefault()
            : null);
        if (device != null)
        {
            var hw = _ledController.GetState(device);
            if (hw != null)
            {
                return new HaLightState
                {
                    State = hw.Mode == "off" ? "OFF" : "ON",
                    Color = new HaRgb { R = hw.Color.R, G = hw.Color.G, B = hw.Color.B },
                    Brightness = (int)Math.Round(hw.Brightness * 255.0),
                    ColorMode = "rgb",
                    Effect = hw.EffectId == "ha-blink"
                        ? HaEntityRegistry.BlinkEffect
                        : hw.EffectId
                };
            }
        }
        // The cache is only consulted when no device resolves or the controller holds no state for
        // it.
        using (_gate.EnterScope())
        {
            return _lightStates.TryGetValue(objectId, out var s) ? s : new HaLightState { State = "OFF" };
        }
    }

    public async Task HandleAsync(MqttInboundMessage message, HaTopics topics, CancellationToken ct)
    {
        if (!topics.TryParseCommand(message.Topic, out var component, out var objectId))
            return;
        try
        {
            switch (component)
            {
                case HaTopics.ComponentLight:
                    var light = _registry.Lights.FirstOrDefault(l => l.ObjectId == objectId);
                    if (light != null) await HandleLightAsync(light, message.Payload, ct).ConfigureAwait(false);
                    break;
                case HaTopics.ComponentSelect:
                    var select = _registry.Selects.FirstOrDefault(s => s.ObjectId == objectId);
                    if (select != null) await HandleSelectAsync(select, _registry, message.Payload).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"HA: command for {component}/{objectId} failed: {ex.Message}", ex);
        }
    }

    private sealed class HaPulseEffect : IEffect
    {
        private readonly bool _blink;
        private readonly int _cycles;              // Flash pulse count (0 = persistent)

        public HaPulseEffect(bool blink, int cycles = 0)
        {
            _blink = blink;
            _cycles = cycles;
        }

        public string Id => _blink ? "ha-blink" : FlashEffectId;
        public string Name => _blink ? "Blink" : "Flash";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            var halfPeriodMs = _blink ? 500 : PulseIntervalMs;
            var step = (int)(elapsed.TotalMilliseconds / halfPeriodMs);
            // Blink toggles every 500 ms, lit on even steps, so 1 s per cycle. Flash is lit on odd
            // steps until _cycles on/off pairs have passed, then stays lit: with 2 cycles at 150
            // ms, steps 0 and 2 are dark, 1 and 3 lit, and from step 4 (600 ms) on it is steady.
            var on = _blink
                ? step % 2 == 0
                : step >= _cycles * 2 || step % 2 == 1;
            // Only the first ledCount entries are written, so ledCount must not exceed the buffer
            // length.
            buffer[..ledCount].Fill(on ? ColorMath.Scale(ctx.BaseColor, ctx.Brightness) : RgbColor.Black);
        }
    }

    private async Task HandleLightAsync(HaLightEntity light, string payload, CancellationToken ct)
    {
        var cmd = HaJson.Deserialize<HaLightCommand>(payload);
        if (cmd == null) return;
        // The previous state supplies colour and brightness for partial commands, so "brightness
        // only" keeps the current colour.
        var prev = GetLightState(light.ObjectId);

        if (string.Equals(cmd.State, "OFF", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var device in Targets(light))
                await _ledController.SetOffAsync(device, ct).ConfigureAwait(false);
            // Turning off keeps the last colour and brightness so the next ON without them
            // restores them.
            await StoreAndNotifyAsync(light, prev with { State = "OFF", Effect = null }).ConfigureAwait(false);
            return;
        }

        // Defaults when neither the command nor the previous state has a value: white at full
        // brightness.
        var color = cmd.Color ?? prev.Color ?? new HaRgb { R = 255, G = 255, B = 255 };
        var bright = cmd.Brightness ?? prev.Brightness ?? 255;
        var rgb = new RgbColor(color.R, color.G, color.B);
        // Brightness is clamped before scaling, so 300 becomes 1.0 and -5 becomes 0.0, while the
        // stored state keeps the unclamped value.
        var ctx = new EffectContext(rgb, 1.0, Math.Clamp(bright, 0, 255) / 255.0, null);

        // Blink is checked before hardware effects, so an effect list entry named Blink never
        // reaches the OpenRGB mode path.
        if (string.Equals(cmd.Effect, HaEntityRegistry.BlinkEffect, StringComparison.OrdinalIgnoreCase))
        {
            await _ledController.StartEffectAsync(Targets(light), new HaPulseEffect(blink: true), ctx,
                null, ct).ConfigureAwait(false);
            await StoreAndNotifyAsync(light, new HaLightState
            {
                State = "ON",
                Brightness = bright,
                Color = color,
                ColorMode = "rgb",
                Effect = HaEntityRegistry.BlinkEffect
            }).ConfigureAwait(false);
        }
        else if (!string.IsNullOrEmpty(cmd.Effect) && light.Device is { ProviderId: "openrgb" }
                                                   && light.EffectList.Contains(cmd.Effect, StringComparer.OrdinalIgnoreCase))
        {
            await _ledController.WriteHardwareAsync([light.Device],
                () => _openRgb.SetEffectModeAsync(light.Device, cmd.Effect, ct),
                "hardware", true, cmd.Effect, ctx,
                ct).ConfigureAwait(false);
            await StoreAndNotifyAsync(light, new HaLightState
            {
                State = "ON",
                Brightness = bright,
                Color = color,
                ColorMode = "rgb",
                Effect = cmd.Effect
            }).ConfigureAwait(false);
        }
        else if (cmd.Flash != null)
        {
            // A long flash (flash_time_long seconds) gives 4 pulses, any other flash gives 2.
            var flashCycles = cmd.Flash == HaLightConfig.FlashSecondsLong ? 4 : 2;
            await _ledController.StartEffectAsync(Targets(light), new HaPulseEffect(blink: false, flashCycles), ctx,
                null, ct).ConfigureAwait(false);
            try
            {
                // Waits all pulses plus one extra interval: long is 4*2*150+150 = 1350 ms, short
                // is 750 ms, so the effect has already gone steady before settling.
                await Task.Delay(flashCycles * 2 * PulseIntervalMs + PulseIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the flash stays running and no state is stored or published.
                return;
            }

            // Settle on the static colour only where the flash is still running —
            // a command arriving mid-flash (e.g. Blink on) already owns the device.
            foreach (var device in Targets(light))
            {
                if (_ledController.GetState(device)?.EffectId == FlashEffectId)
                    await _ledController.SetStaticAsync(device, rgb, ctx.Brightness, ct).ConfigureAwait(false);
            }
            await StoreAndNotifyAsync(light, new HaLightState
            {
                State = "ON",
                Brightness = bright,
                Color = color,
                ColorMode = "rgb",
                Effect = null
            }).ConfigureAwait(false);
        }
        else
        {
            foreach (var device in Targets(light))
                await _ledController.SetStaticAsync(device, rgb, ctx.Brightness, ct).ConfigureAwait(false);
            await StoreAndNotifyAsync(light, new HaLightState
            {
                State = "ON",
                Brightness = bright,
                Color = color,
                ColorMode = "rgb",
                Effect = null
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns an empty array for a device entity without a device, so commands to it touch no
    /// hardware but still update its state.
    /// </summary>
    private LedDevice[] Targets(HaLightEntity light)
    {
        // Master commands every per-device entity that has a device.
        if (!light.IsMaster)
            return light.Device is { } d ? [d] : [];
        return _registry.Lights.Where(l => !l.IsMaster && l.Device != null).Select(l => l.Device!).ToArray();
    }

    /// <summary>Store the state under the commanded entity, and for masters also under every
    /// device entity, so each member's own publish carries the resulting brightness.</summary>
    private async Task StoreAndNotifyAsync(HaLightEntity light, HaLightState state)
    {
        // The lock covers only the dictionary write; handlers run outside it so they can call
        // GetLightState without re-entering.
        using (_gate.EnterScope()) _lightStates[light.ObjectId] = state;
        // Copied once so the same handler set is used for the entity and its members.
        var handler = LightStateChanged;
        if (handler != null) await handler(light).ConfigureAwait(false);

        if (light.IsMaster)
        {
            // Fan out to every per-device member.
            foreach (var member in _registry.Lights.Where(l => !l.IsMaster))
            {
                using (_gate.EnterScope()) _lightStates[member.ObjectId] = state;
                if (handler != null) await handler(member).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleSelectAsync(HaSelectEntity select, HaEntityRegistry registry, string payload)
    {
        // Without a fan controller select commands are dropped and no state is echoed back.
        if (_fanController == null) return;
        if (!FanModeOptions.TryParse(payload, out var mode))
        {
            AppLogger.Warn($"HA: unknown fan mode '{payload}' for {select.ObjectId}.");
            return;
        }

        if (select.IsMaster)
        {
            // A master select applies only to member selects that carry a FanId.
            foreach (var target in registry.Selects.Where(s => !s.IsMaster && s.FanId != null))
                ApplyFanMode(target.FanId!, mode);
        }
        else if (select.FanId != null)
        {
            ApplyFanMode(select.FanId, mode);
        }

        // State is echoed even when the target has no FanId and nothing was applied.
        var handler = SelectStateChanged;
        if (handler != null)
        {
            await handler(select).ConfigureAwait(false);
            if (select.IsMaster)
                foreach (var member in registry.Selects.Where(s => !s.IsMaster))
                    await handler(member).ConfigureAwait(false);
        }
    }

    private void ApplyFanMode(string fanId, FanMode mode)
    {
        // Auto and TargetTemp need a sensor; fall back to the adaptive max reading.
        var profile = _fanController!.GetProfile(fanId);
        var sensor = profile.TempSensorId;
        // An empty or null sensor id is replaced for Auto and TargetTemp only; Manual keeps what the
        // profile has.
        if ((mode is FanMode.Auto or FanMode.TargetTemp) && string.IsNullOrEmpty(sensor))
            sensor = FanController.AdaptiveSensorId;
        _fanController.UpdateProfile(profile with { Mode = mode, TempSensorId = sensor });

        // HA is an explicit action — activating the controller is what makes the
        // mode drive the fan then. Only the firmware hand-back runs without the controller.
        if (mode != FanMode.BiosDefault && !_fanController.Profiles.ControllerEnabled)
        {
            // Enabling is one-way here; switching to BIOS never disables the controller.
            _fanController.SetControllerEnabled(true);
            AppLogger.Info("HA: fan controller enabled (a fan mode was set from Home Assistant).");
        }
    }

    public void Dispose()
    {
        // Repeat calls are no-ops.
        if (_disposed) return;
        _disposed = true;
    }
}
