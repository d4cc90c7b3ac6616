using HidSharp;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Asus;

namespace LedProjekt.Hardware.Providers;

/// <summary>
/// LED-provider that enumerates HID devices whose VID matches a known RGB-capable vendor
/// and surfaces each one as a named DETECTED device.
///
/// This fulfils the product promise ("a not-yet-supported mouse shows as DETECTED, never crashes")
/// cleanly. Enumeration alone performs no HID I/O, so it is side-effect-free.
///
/// Color writes, however, throw NotSupportedException: writing requires knowing each
/// vendor's PID-specific command protocol, so the UI shows a clear "detected but unsupported" state.
/// </summary>
public sealed class UnknownHidLedProvider : ILedProvider
{
    public const string Id = "unknown-hid";

    /// <summary>VIDs with dedicated driver families that are authoritative for the entire vendor;
    /// they are excluded from the unknown-device fallback.</summary>
    private static readonly HashSet<int> ExclusivelyHandled = new() { AuraUsbProtocol.VendorId };   // ASUS

    /// <summary>
    /// USB Vendor IDs of major RGB-HID manufacturers. Any HID device with one of these VIDs
    /// is a strong signal that the device IS an RGB peripheral.
    /// </summary>
    private static readonly Dictionary<int, string> KnownRgbVendors = new()
    {
        [0x1532] = "Razer",
        [0x1B1C] = "Corsair",
        [0x046D] = "Logitech",
        [0x1038] = "SteelSeries",
        [0x1E7D] = "ROCCAT",
        [0x258A] = "SINOWEALTH (Glorious/Keychron/NuPhy/RoyalKludge)",
        [0x3151] = "Yichip (Akko/MonsGeek/Custom-Mech)",
        [0x320F] = "Akko",
        [0x346D] = "HyperX",
        [0x0951] = "HyperX (legacy)",
        [0x0C45] = "SONiX (generic RGB)",
        [0x04D9] = "Holtek (Razer/MasterKeys OEM)",
        [0x413C] = "Dell / Alienware",
        [0x04F2] = "Chicony (Cooler Master OEM)",
        [0x3554] = "Unknown OEM",
        [0x264A] = "Thermaltake",
        [0x2433] = "Asetek (AIO-Kühler)",
        [0x125F] = "A-DATA / XPG",
        [0x046A] = "Cherry",
        [0x1EA7] = "Sharkoon",
        [0x357D] = "Sharkoon (alt)",
        [0x1849] = "ASRock",
    };

    /// <inheritdoc />
    public string ProviderId => Id;

    /// <inheritdoc />
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // Enumeration is side-effect-free, so the provider always reports itself available.
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LedDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken)
    {
        var found = new List<LedDevice>();
        // One physical device can appear as several HID entries with the same VID and PID. Only
        // the first entry is kept.
        var seen = new HashSet<(int, int)>();

        foreach (var hid in DeviceList.Local.GetHidDevices())
        {
            int vid = hid.VendorID;
            int pid = hid.ProductID;

            // Excluded vendor first, then unknown vendor, then duplicate. The seen set only
            // records pairs that pass the first two checks.
            if (ExclusivelyHandled.Contains(vid)
                || !KnownRgbVendors.TryGetValue(vid, out var vendor)
                || !seen.Add((vid, pid)))
            {
                continue;
            }

            // An empty or blank product name falls back to a vendor-based name that carries the
            // ids.
            var product = SafeGetProductName(hid);
            var name = string.IsNullOrWhiteSpace(product)
                ? $"{vendor} device (VID {vid:X4} / PID {pid:X4})"
                : $"{product}  ·  VID {vid:X4}/PID {pid:X4}";

            // The id uses four-digit uppercase hex, for example VID 0x00AB with PID 0x0001 gives
            // "hid:00AB:0001". The LED count is 0 because no layout is known.
            found.Add(new LedDevice($"hid:{vid:X4}:{pid:X4}", name, vendor, 0, Id, true));
        }

        return Task.FromResult<IReadOnlyList<LedDevice>>(found);
    }

    /// <inheritdoc />
    public Task SetSolidColorAsync(LedDevice device, RgbColor color, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Always throws, so a write never reaches the device.
        throw new NotSupportedException(
            $"'{device.Name}' is detected but not yet supported by Auralis. " +
            "Reverse-engineering of the vendor protocol is required before this device can be controlled.");
    }

    private static string SafeGetProductName(HidDevice hid)
    {
        // Reading the name can fail for devices that cannot be opened. Any failure gives an empty
        // name instead of aborting enumeration.
        try { return hid.GetProductName(); }
        catch { return string.Empty; }
    }
}
