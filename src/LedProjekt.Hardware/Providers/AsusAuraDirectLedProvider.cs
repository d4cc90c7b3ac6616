/*
 * Exposes each addressable header of the mainboard HID controller opened through AuraUsbDevice as
 * an LED device, and writes solid colours to it in direct mode. Every public member that touches
 * hardware first calls EnsureInitialized, which probes once per instance under the lock; later
 * calls reuse that result, or its absence. Zone sizes are kept in a dictionary keyed by the ids
 * that MakeId builds and TryParseId reads back. EnumerateDevicesAsync and SetZoneSize fill it, and
 * GetZoneSizes reads it. Dispose releases the device, and after that EnsureInitialized throws.
 */
using System.Globalization;
using System.Linq;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Asus;
using HidSharp;
using Lock = System.Threading.Lock;

namespace LedProjekt.Hardware.Providers;

/// <summary>
/// ASUS Aura mainboard RGB controller provider talking directly to the
/// Mainboard Controller HID device (VID 0x0B05 / PID 0x18F3 / 0x1939 / 0x19AF
/// / 0x1AA6 / 0x1BED).
/// </summary>
public sealed class AsusAuraDirectLedProvider : ILedProvider, IDisposable
{
    public const string Id = "asus-aura-direct";

    /// <summary>
    /// Held only during initialisation and disposal; zone-size updates and device writes after init
    /// do not take it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Per-zone LED counts keyed by zone id with ordinal comparison; a missing key means
    /// DefaultZoneSize applies.
    /// </summary>
    private readonly Dictionary<string, int> _zoneSizes = new(StringComparer.Ordinal);
    private AuraUsbDevice? _device;
    /// <summary>
    /// Set before the first probe, so init is attempted only once, and a failed probe leaves
    /// _device null for the life of the instance.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    public string ProviderId => Id;

    public bool EnumerationEnabled { get; set; }
    public int DefaultZoneSize { get; set; } = 120;
    public string LastInitError { get; private set; } = string.Empty;

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // Any exception, including ObjectDisposedException after Dispose, is reported as
        // unavailable instead of being thrown.
        try { EnsureInitialized(); return Task.FromResult(_device is not null); }
        catch (Exception) { return Task.FromResult(false); }
    }

    /// <summary>HID paths matched during the last enumeration (diagnostics).</summary>
    public IReadOnlyList<string> DiscoveredHidPaths { get; private set; } = Array.Empty<string>();

    public Task<IReadOnlyList<LedDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken)
    {
        // With enumeration disabled, an empty list comes back without probing hardware.
        if (!EnumerationEnabled)
        {
            return Task.FromResult<IReadOnlyList<LedDevice>>(Array.Empty<LedDevice>());
        }
        EnsureInitialized();
        if (_device is null)
        {
            return Task.FromResult<IReadOnlyList<LedDevice>>(Array.Empty<LedDevice>());
        }

        var devices = new List<LedDevice>();
        // There is one device per addressable header; header i gets the id MakeId(i) and the
        // display number i + 1.
        for (int i = 0; i < _device.NumAddressableHeaders; i++)
        {
            string id = MakeId(i);
            int size;
            // The first enumeration writes DefaultZoneSize for zones not yet seen, so later
            // changes to DefaultZoneSize no longer reach them; sizes already set through
            // SetZoneSize are kept.
            if (!_zoneSizes.TryGetValue(id, out size))
            {
                size = DefaultZoneSize;
                _zoneSizes[id] = size;
            }
            devices.Add(new LedDevice(id, $"ASUS Aura Addressable {i + 1} (direct)", "ASUS", size, Id, true));
        }
        return Task.FromResult<IReadOnlyList<LedDevice>>(devices);
    }

    public Task SetSolidColorAsync(LedDevice device, RgbColor color, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        EnsureInitialized();
        if (_device is null)
        {
            throw new InvalidOperationException("Aura USB device not available.");
        }

        // The zone index is read back out of the id text, so the device must carry an id built by
        // MakeId.
        if (!TryParseId(device.Id, out var zoneIndex))
        {
            throw new ArgumentException($"Invalid Aura direct device id '{device.Id}'.", nameof(device));
        }

        int ledCount = device.LedCount;
        // A zero or negative LED count sends nothing.
        if (ledCount <= 0)
        {
            return Task.CompletedTask;
        }

        // The buffer holds three bytes per LED in R, G, B order; 2 LEDs of (10, 20, 30) give
        // 10,20,30,10,20,30.
        var colours = new byte[ledCount * 3];
        for (int i = 0; i < ledCount; i++)
        {
            colours[i * 3] = color.R;
            colours[i * 3 + 1] = color.G;
            colours[i * 3 + 2] = color.B;
        }

        // When the board reports onboard mainboard LEDs, headers are shifted up by one channel, so
        // zone 0 goes to channel 1; without onboard LEDs, zone 0 is channel 0.
        byte channelIndex = (byte)(zoneIndex + (_device.NumOnboardMainboardLeds > 0 ? 1 : 0));
        _device.SendDirect(channelIndex, colours);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Neither initialises nor checks zoneIndex against the header count; the next enumeration and
    /// GetZoneSizes pick up the stored size.
    /// </summary>
    public void SetZoneSize(int zoneIndex, int ledCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ledCount);
        _zoneSizes[MakeId(zoneIndex)] = ledCount;
    }

    public IReadOnlyList<int> GetZoneSizes()
    {
        EnsureInitialized();
        if (_device is null)
        {
            return Array.Empty<int>();
        }

        var sizes = new int[_device.NumAddressableHeaders];
        for (int i = 0; i < sizes.Length; i++)
        {
            // Unlike enumeration, this fills in defaults without writing them back to the
            // dictionary.
            sizes[i] = _zoneSizes.TryGetValue(MakeId(i), out var size) ? size : DefaultZoneSize;
        }
        return sizes;
    }

    public string FirmwareVersion => _device?.FirmwareVersion ?? string.Empty;
    public int OnboardMainboardLedCount => _device?.NumOnboardMainboardLeds ?? 0;
    public int OnboardRgbHeaderCount => _device?.NumOnboardRgbHeaders ?? 0;
    /// <summary>
    /// Returns a copy so callers cannot change the device's table; with no device, it returns a new
    /// 60-byte array.
    /// </summary>
    public byte[] RawConfigTable => (byte[])(_device?.ConfigTable.Clone() ?? new byte[60]);

    public int MaxOutputReportLength { get; private set; }
    public int MaxInputReportLength { get; private set; }
    /// <summary>
    /// Returns -1 when no device is open.
    /// </summary>
    public int ReportStrategy => _device?.ReportStrategy ?? -1;

    /// <summary>
    /// Writes <paramref name="ledCount"/> LEDs of <paramref name="color"/>
    /// directly to the given hardware <paramref name="channel"/>.
    /// </summary>
    public void TestChannelDirect(byte channel, int ledCount, RgbColor color)
    {
        EnsureInitialized();
        if (_device is null)
        {
            throw new InvalidOperationException("Aura USB device not available.");
        }

        // Unlike SetSolidColorAsync, a zero count throws here, and the channel is used exactly as
        // given, without the onboard-LED offset.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ledCount);
        var colours = new byte[ledCount * 3];
        for (int i = 0; i < ledCount; i++)
        {
            colours[i * 3] = color.R;
            colours[i * 3 + 1] = color.G;
            colours[i * 3 + 2] = color.B;
        }
        _device.SendDirect(channel, colours);
    }

    private void EnsureInitialized()
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Materialised first so the matched paths are recorded even if every candidate fails
        // afterwards.
        HidDevice[] hidDevices = AuraUsbDeviceFinder.Enumerate().ToArray();
        DiscoveredHidPaths = hidDevices.Select(d => d.DevicePath).ToArray();
        if (hidDevices.Length == 0)
        {
            LastInitError = "No ASUS Aura mainboard HID device found (VID 0x0B05, "
                + "PID 0x18F3/0x1939/0x19AF/0x1AA6/0x1BED).";
            return;
        }

        var errors = new List<string>();
        // Candidates are tried in enumeration order; the first whose construction and Init both
        // succeed becomes the device and clears LastInitError.
        foreach (var hid in hidDevices)
        {
            AuraUsbDevice? candidate = null;
            string stage = "construct";
            try
            {
                candidate = new AuraUsbDevice(hid);
                // Report lengths are captured before Init so they show up in the diagnostics even
                // when Init throws.
                MaxOutputReportLength = candidate.MaxOutputReportLength;
                MaxInputReportLength = candidate.MaxInputReportLength;
                stage = "init";
                candidate.Init();
                _device = candidate;
                LastInitError = string.Empty;
                return;
            }
            catch (Exception ex)
            {
                // Each failure records the path, the stage reached and the exception; these are
                // joined with " | " into LastInitError when no candidate succeeds.
                errors.Add($"[{hid.DevicePath}] stage={stage} out={MaxOutputReportLength} in={MaxInputReportLength} {ex.GetType().Name}: {ex.Message}");
                // A candidate that was constructed but then failed Init is disposed before the
                // next one is tried.
                candidate?.Dispose();
            }
        }

        LastInitError = string.Join(" | ", errors);
    }

    private static string MakeId(int zoneIndex) => "asus-mb:" + zoneIndex.ToString(CultureInfo.InvariantCulture);

    private static bool TryParseId(string id, out int zoneIndex)
    {
        zoneIndex = -1;
        var prefix = "asus-mb:";
        if (id is null || !id.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Parses the text after the prefix with invariant culture; a tail of "3" gives zone 3, and
        // a non-numeric tail returns false.
        return int.TryParse(id[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out zoneIndex);
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        // Later Dispose calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _device?.Dispose();
        _device = null;
    }
}
