using System.Globalization;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using OpenRGB.NET;
using Polly;

namespace LedProjekt.Hardware.Providers;

/// <summary>
/// LED provider backed by a running OpenRGB daemon (TCP SDK, default port 6742).
///
/// Auralis is a pure OpenRGB-SDK client: it does not drive HID devices directly here.
/// OpenRGB's `Device.Leds` array counts all device LEDs and sizes whole-device entities.
///
/// Write pipeline per solid-color write:
///   [first write to a controller ⇒ select a per-LED mode + SetCustomMode]
///     → zone target:   UpdateZoneLeds
///       device target: UpdateLeds
///     → GetControllerCount().
/// Failed operations are retried by a resilience pipeline (exponential backoff, three retries) on
/// a fresh connection; argument, format and cancellation errors are not retried.
///
/// Thread-safety: a <see cref="Lock"/> guards the lazily-shared TCP connection, and a second lock
/// serializes all SDK requests. The <see cref="OpenRgbClient"/> itself is not thread-safe.
/// </summary>
public sealed class OpenRgbLedProvider : ILedProvider, IDisposable
{
    public const string Id = "openrgb";

    private readonly string _host;
    private readonly int _port;
    private readonly string _clientName;
    private readonly ResiliencePipeline _retry;

    private OpenRGB.NET.OpenRgbClient? _client;
    private bool _disposed;
    private readonly Lock _gate = new();
    // Serializes the full write pipeline. The OpenRGB client is not thread-safe for concurrent
    // sends from multiple threads: overlapping requests on the same TCP client would interleave
    // request/response pairs and corrupt the stream.
    private readonly Lock _writeGate = new();
    // Controllers whose per-LED mode has been selected once. Cleared on enumeration and reconnect,
    // and for a controller whose effect mode is changed.
    private readonly HashSet<int> _directModeSelected = new();

    public OpenRgbLedProvider(string host = "127.0.0.1", int port = 6742, string clientName = "Auralis")
    {
        _host = host;
        _port = port;
        _clientName = clientName;

        // Up to three retries after the first try, waiting 250, 500 and then 1000 ms. Argument,
        // format and cancellation errors fail at once because repeating the same input cannot
        // help. Each retry drops the cached connection first, so a restarted daemon or a dropped
        // TCP connection is met with a fresh one.
        _retry = new ResiliencePipelineBuilder()
            .AddRetry(new Polly.Retry.RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromMilliseconds(250),
                BackoffType = DelayBackoffType.Exponential,
                ShouldHandle = new PredicateBuilder().Handle<Exception>(ex =>
                    ex is not ArgumentException and not FormatException and not OperationCanceledException),
                OnRetry = _ =>
                {
                    Reconnect();
                    return default;
                },
            })
            .Build();
    }

    /// <inheritdoc />
    public string ProviderId => Id;

    /// <inheritdoc />
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // Any failure, including use after Dispose, reports false instead of throwing. On success
        // the connection stays cached for later calls.
        try
        {
            EnsureConnected();
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LedDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken)
    {
        return await _retry.ExecuteAsync(async ct =>
        {
            // EnsureConnected + GetAllControllerData under writeGate: a concurrent Reconnect could
            // otherwise dispose the client between connection and enumeration. Holding the write
            // gate here guarantees a stable connection for the whole enumeration.
            Device[] controllers;
            using (_writeGate.EnterScope())
            {
                EnsureConnected();
                var c = _client!;
                // Enumeration starts over, so every controller selects its per-LED mode again on
                // its next solid-colour write.
                _directModeSelected.Clear();
                controllers = c.GetAllControllerData();
                // Zones that report zero LEDs would be skipped below as empty. Once they are
                // resized to their maximum, the controller data is fetched again so the new counts
                // are seen.
                var sizedAny = EnsureResizableZonesSized(c, controllers);
                if (sizedAny)
                {
                    controllers = c.GetAllControllerData();
                }
            }

            // Surface each ACTIVE zone (at least one pixel) as its own selectable entity, so the user
            // can target a single zone of a multi-zone device. Empty zones (LedCount == 0) are skipped
            // so zone enumeration never advertises phantom devices. A device with at most one ACTIVE
            // zone stays a single entity (whole device).
            // The name carries the parent controller name so each entity is self-describing:
            // "<controller> — <zone>".
            var list = new List<LedDevice>(controllers.Length);
            for (int i = 0; i < controllers.Length; i++)
            {
                var c = controllers[i];
                var vendor = string.IsNullOrWhiteSpace(c.Vendor) ? c.Name : c.Vendor;
                // True when at least one mode of the controller supports per-LED colour.
                bool supportsPerLedColor = c.Modes.Any(m => m.Flags.HasFlag(ModeFlags.HasPerLedColor));

                int activeZoneCount = 0;
                for (int z = 0; z < c.Zones.Length; z++)
                {
                    if (c.Zones[z].LedCount > 0)
                    {
                        activeZoneCount++;
                    }
                }

                // Ids are "device:zone" for zone entities and "device" for whole devices, and
                // ParseDeviceId relies on this. For example, zone 1 of controller 2 gets the id
                // "2:1".
                if (activeZoneCount > 1)
                {
                    for (int z = 0; z < c.Zones.Length; z++)
                    {
                        var zone = c.Zones[z];
                        var n = (int)zone.LedCount;
                        if (n <= 0)
                        {
                            continue;
                        }
                        // Fallback names are 1-based, so an unnamed zone at index 0 becomes "Zone
                        // 1".
                        var zoneName = string.IsNullOrWhiteSpace(zone.Name) ? $"Zone {z + 1}" : zone.Name;
                        list.Add(new LedDevice($"{i}:{z}", $"{c.Name} — {zoneName}", vendor, n, Id, supportsPerLedColor));
                    }
                }
                else
                {
                    // The whole-device count comes from the device LED array, not from summing
                    // zones, so zero-length zones add nothing.
                    list.Add(new LedDevice(i.ToString(CultureInfo.InvariantCulture), c.Name, vendor, c.Leds.Length, Id, supportsPerLedColor));
                }
            }

            // This keeps the lambda asynchronous for the retry pipeline. All the work above is
            // synchronous.
            await Task.CompletedTask.ConfigureAwait(false);
            return list;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true if at least one resize succeeded. A failed resize is skipped, so enumeration
    /// still goes ahead with that zone left empty.
    /// </summary>
    private static bool EnsureResizableZonesSized(OpenRgbClient client, Device[] controllers)
    {
        bool sized = false;
        for (int c = 0; c < controllers.Length; c++)
        {
            var zones = controllers[c].Zones;
            for (int z = 0; z < zones.Length; z++)
            {
                var zone = zones[z];
                var max = (int)zone.LedsMax;
                // Only empty zones that can hold LEDs are touched. Zones that already have a size
                // keep it.
                if (zone.LedCount == 0 && max > 0)
                {
                    try
                    {
                        client.ResizeZone(c, z, max);
                        sized = true;
                    }
                    catch (Exception)
                    {
                        // Resize is best-effort.
                    }
                }
            }
        }
        return sized;
    }

    /// <inheritdoc />
    public async Task SetSolidColorAsync(LedDevice device, RgbColor color, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);

        await _retry.ExecuteAsync(async ct =>
        {
            // A malformed id throws FormatException here, inside the retry, and the pipeline does
            // not repeat that exception.
            var (deviceIndex, zoneIndex) = ParseDeviceId(device.Id);

            // For a zone entity this is the zone's LED count, and for a whole device it is the
            // count of all device LEDs.
            var leds = new Color[device.LedCount];
            Array.Fill(leds, new Color(color.R, color.G, color.B));
            using (_writeGate.EnterScope())
            {
                EnsureConnected();
                var c = _client!;

                // Each controller's first write selects a per-LED mode and custom mode so
                // subsequent direct color frames are applied.
                if (_directModeSelected.Add(deviceIndex))
                {
                    TrySelectPerLedMode(c, deviceIndex);
                    try
                    {
                        c.SetCustomMode(deviceIndex);
                    }
                    catch (Exception)
                    {
                        // Some device families ignore or reject the custom-mode control frame.
                    }
                }
                // Zone-targeted write: update only the logical zone.
                if (zoneIndex is { } zi)
                {
                    c.UpdateZoneLeds(deviceIndex, zi, leds);
                }
                else
                {
                    c.UpdateLeds(deviceIndex, leds);
                }
                // The pipeline ends with a request that gets a reply, so a dropped connection
                // shows up as an exception here, inside the retry scope.
                c.GetControllerCount();
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lock order is _writeGate first, then _gate, as Reconnect does. Nothing may take _writeGate
    /// while holding _gate.
    /// </summary>
    private void EnsureConnected()
    {
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_client is not null)
            {
                return;
            }

            var client = new OpenRGB.NET.OpenRgbClient(_host, _port, _clientName, false, 1000, 4);
            try
            {
                client.Connect();
            }
            catch
            {
                client.Dispose();
                throw;
            }
            // The client is stored only after Connect succeeds. A failed connect therefore leaves
            // _client null, disposes the new client, and the next call tries again.
            _client = client;
        }
    }

    /// <summary>
    /// Drops the cached connection so the next operation opens a fresh TCP connection.
    /// Used after a direct SDK error suggests a stuck stream or a daemon hiccup.
    /// </summary>
    public void Reconnect()
    {
        // The write gate is held first so no request in flight sees its client disposed halfway
        // through the pipeline.
        using (_writeGate.EnterScope())
        {
            _directModeSelected.Clear();
            using (_gate.EnterScope())
            {
                _client?.Dispose();
                _client = null;
            }
        }
    }

    /// <summary>
    /// "3" gives (3, null) and "3:1" gives (3, 1). A non-numeric part throws FormatException.
    /// </summary>
    private static (int DeviceIndex, int? ZoneIndex) ParseDeviceId(string id)
    {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var sep = id.IndexOf(':');
        if (sep < 0)
        {
            return (int.Parse(id, ic), null);
        }

        return (
            int.Parse(id.AsSpan(0, sep), ic),
            int.Parse(id.AsSpan(sep + 1), ic));
    }

    /// <summary>
    /// Selects the first mode that supports per-LED colour. If there is none, or the controller
    /// index is out of range, the current mode is left unchanged. All errors are swallowed.
    /// </summary>
    private static void TrySelectPerLedMode(OpenRgbClient client, int deviceIndex)
    {
        try
        {
            var devices = client.GetAllControllerData();
            if (deviceIndex < 0 || deviceIndex >= devices.Length)
            {
                return;
            }

            var modes = devices[deviceIndex].Modes;
            for (int i = 0; i < modes.Length; i++)
            {
                if (modes[i].Flags.HasFlag(ModeFlags.HasPerLedColor))
                {
                    client.UpdateMode(deviceIndex, i);
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Device may not have modes (e.g. fixed-function LED strip). Not fatal.
        }
    }

    /// <summary>
    /// Returns raw OpenRGB controller records — the SDK device list — for mapping/layout UI.
    /// </summary>
    public Device[] GetRawControllers()
    {
        using (_writeGate.EnterScope())
        {
            EnsureConnected();
            return _client!.GetAllControllerData();
        }
    }

    /// <summary>List mode names available on the OpenRGB controller that backs <paramref name="device"/>.</summary>
    public IReadOnlyList<string> GetModeNames(LedDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Only the part before the first ':' is used, so a zone entity lists its controller's
        // modes. An id that does not parse returns an empty list rather than throwing.
        if (!int.TryParse(device.Id.Split(':', 2)[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var deviceIndex))
        {
            return Array.Empty<string>();
        }
        using (_writeGate.EnterScope())
        {
            EnsureConnected();
            var devices = _client!.GetAllControllerData();
            if (deviceIndex < 0 || deviceIndex >= devices.Length)
            {
                return Array.Empty<string>();
            }
            return devices[deviceIndex].Modes.Select(m => m.Name).ToArray();
        }
    }

    /// <inheritdoc />
    public async Task SetEffectModeAsync(LedDevice device, string modeName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(modeName);

        await _retry.ExecuteAsync(async ct =>
        {
            var (deviceIndex, _) = ParseDeviceId(device.Id);

            using (_writeGate.EnterScope())
            {
                EnsureConnected();
                var c = _client!;

                var devices = c.GetAllControllerData();
                var ctrl = devices[deviceIndex];
                var modeIndex = -1;
                for (int i = 0; i < ctrl.Modes.Length; i++)
                {
                    // Names are matched case-insensitively, and the first match wins.
                    if (string.Equals(ctrl.Modes[i].Name, modeName, StringComparison.OrdinalIgnoreCase))
                    {
                        modeIndex = i;
                        break;
                    }
                }
                if (modeIndex < 0)
                {
                    // ArgumentException is excluded from retries, so an unknown mode fails at once
                    // with the available names in the message.
                    throw new ArgumentException($"Mode '{modeName}' not supported by device '{ctrl.Name}'. Available: {string.Join(", ", ctrl.Modes.Select(m => m.Name))}");
                }

                c.UpdateMode(deviceIndex, modeIndex);
                // Removing the mark makes the next solid-colour write switch the controller back
                // to a per-LED mode, which replaces this effect.
                _directModeSelected.Remove(deviceIndex);
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Resize one OpenRGB zone, for self-describing mapping setup.</summary>
    public void ResizeZone(int deviceIndex, int zoneIndex, int newSize)
    {
        using (_writeGate.EnterScope())
        {
            EnsureConnected();
            _client!.ResizeZone(deviceIndex, zoneIndex, newSize);
        }
    }

    /// <summary>Push solid color to a specific OpenRGB zone. Used by mapping wizard to target only one zone.</summary>
    public void UpdateZoneLeds(int deviceIndex, int zoneIndex, RgbColor color, int ledCount)
    {
        // This path runs without the retry pipeline and does not use or update the per-LED mode
        // cache. SetCustomMode is sent on every call.
        var leds = new Color[ledCount];
        Array.Fill(leds, new Color(color.R, color.G, color.B));
        using (_writeGate.EnterScope())
        {
            EnsureConnected();
            try
            {
                _client!.SetCustomMode(deviceIndex);
            }
            catch (Exception)
            {
                // Some device families ignore or reject the custom-mode control frame.
            }

            _client!.UpdateZoneLeds(deviceIndex, zoneIndex, leds);
        }
    }

    public void Dispose()
    {
        // Only _gate is taken here. After this, EnsureConnected throws ObjectDisposedException, so
        // later operations fail.
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _client?.Dispose();
            _client = null;
        }
    }
}
