using HidSharp;
using LedProjekt.Hardware.Asus;

namespace LedProjekt.Hardware.Discovery;

/// <summary>Report representation of a device offered to the UI or to diagnostics.</summary>
public sealed record HidDeviceInfo(
    int Vid,
    int Pid,
    string VendorLabel,
    string Manufacturer,
    string ProductName,
    string SerialNumber,
    int ReleaseNumber,
    int UsagePage,
    int UsageId,
    int MaxInputReportLength,
    int MaxOutputReportLength,
    int MaxFeatureReportLength,
    string DevicePath,
    HidDeviceStatus Status)
{
    /// <summary>
    /// The ID is padded to four uppercase hex digits, e.g. 1133 becomes "0x046D".
    /// </summary>
    public string VidHex => $"0x{Vid:X4}";
    public string PidHex => $"0x{Pid:X4}";

    /// <summary>Product name if the device provides one; otherwise the manufacturer, otherwise the vendor label with VID/PID.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(ProductName) ? ProductName
        : !string.IsNullOrWhiteSpace(Manufacturer) ? $"{Manufacturer} device"
        : $"{VendorLabel} {VidHex}/{PidHex}";
}

/// <summary>
/// Each device falls into one of three tiers: Managed for ManagedVids,
/// KnownUnsupported for other KnownVendors, and Generic for everything else.
/// </summary>
public sealed class HidScannerService
{
    /// <summary>
    /// Only VIDs that <c>LedProjekt</c> currently addresses itself belong to
    /// <see cref="HidDeviceStatus.Managed"/>. Everything else in <see cref="KnownVendors"/> is
    /// <see cref="HidDeviceStatus.KnownUnsupported"/>.
    /// </summary>
    private static readonly HashSet<int> ManagedVids = new() { AuraUsbProtocol.VendorId };

    /// <summary>
    /// Vendor labels by USB vendor ID.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> KnownVendors = new Dictionary<int, string>
    {
        [0x046D] = "Logitech",
        [0x1532] = "Razer",
        [0x1B1C] = "Corsair",
        [0x1038] = "SteelSeries",
        [0x1E7D] = "ROCCAT",
        [0x346D] = "HyperX",
        [0x0951] = "HyperX (legacy)",
        [0x05AC] = "Apple",
        [0x413C] = "Dell / Alienware",
        [0x0B05] = "ASUS",
        [0x1462] = "MSI",
        [0x1043] = "ASUSTeK (legacy)",
        [0x048D] = "ITE (SuperI/O & RGB)",
        [0x0414] = "Giga-Byte",
        [0x258A] = "SINOWEALTH (Glorious/Keychron/NuPhy/RoyalKludge)",
        [0x3151] = "Yichip (Akko/MonsGeek/Custom-Mech)",
        [0x320F] = "Akko",
        [0x0C45] = "SONiX (generic RGB)",
        [0x04D9] = "Holtek (Razer/MasterKeys OEM)",
        [0x04F2] = "Chicony (Cooler Master OEM)",
        [0x3554] = "Unknown OEM (Compx)",
        [0x05F3] = "PI Engineering",
        [0x2516] = "Cooler Master",
        [0x195D] = "Itron / NZXT",
        [0x1E71] = "NZXT",
        [0x2123] = "Aerocool",
        [0x2A07] = "Lian Li",
        [0x048B] = "Cougar",
        [0x264A] = "Thermaltake",
        [0x2433] = "Asetek (AIO-Kühler)",
        [0x125F] = "A-DATA / XPG",
        [0x046A] = "Cherry",
        [0x1EA7] = "Sharkoon",
        [0x357D] = "Sharkoon (alt)",
        [0x1849] = "ASRock",
    };
    /// <summary>
    /// Scans all locally visible HID devices and collapses identical VID/PID pairs to one
    /// entry, because Windows can expose multiple collections of the same device (keyboard,
    /// mouse, vendor-specific lighting interface).
    /// </summary>
    public static IReadOnlyList<HidDeviceInfo> Scan()
    {
        // Deduplication uses only VID/PID. The first enumerated collection supplies the path and
        // report lengths, and two identical physical devices also collapse into one entry.
        HashSet<(int Vid, int Pid)> seen = [];
        List<HidDeviceInfo> results = [];

        foreach (HidDevice hid in DeviceList.Local.GetHidDevices())
        {
            int vid = hid.VendorID;
            int pid = hid.ProductID;
            if (!seen.Add((vid, pid)))
            {
                continue;
            }

            // A failing or null getter yields an empty string instead of aborting the scan.
            // DisplayName then falls back to the manufacturer or the vendor label.
            string manufacturer = SafeGet(() => hid.GetManufacturer());
            string product = SafeGet(() => hid.GetProductName());
            string serial = SafeGet(() => hid.GetSerialNumber());

            string label = KnownVendors.TryGetValue(vid, out string? name) ? name : "Unknown";
            // ManagedVids is checked first, so a VID in both sets (0x0B05) counts as
            // Managed.
            HidDeviceStatus status = ManagedVids.Contains(vid)
                ? HidDeviceStatus.Managed
                : KnownVendors.ContainsKey(vid)
                    ? HidDeviceStatus.KnownUnsupported
                    : HidDeviceStatus.Generic;

            results.Add(new HidDeviceInfo(
                Vid: vid,
                Pid: pid,
                VendorLabel: label,
                Manufacturer: manufacturer,
                ProductName: product,
                SerialNumber: serial,
                ReleaseNumber: hid.ReleaseNumberBcd,
                UsagePage: 0,
                UsageId: 0,
                MaxInputReportLength: SafeInt(() => hid.GetMaxInputReportLength()),
                MaxOutputReportLength: SafeInt(() => hid.GetMaxOutputReportLength()),
                MaxFeatureReportLength: SafeInt(() => hid.GetMaxFeatureReportLength()),
                DevicePath: hid.DevicePath ?? string.Empty,
                Status: status));
        }

        // Entries sort by the numeric order of the status enum, then by vendor label, then by
        // display name. Ordinal comparison keeps the order independent of the culture.
        results.Sort(static (a, b) =>
        {
            int byStatus = a.Status.CompareTo(b.Status);
            if (byStatus != 0)
            {
                return byStatus;
            }

            int byVendor = string.Compare(a.VendorLabel, b.VendorLabel, StringComparison.Ordinal);
            return byVendor != 0
                ? byVendor
                : string.Compare(a.DisplayName, b.DisplayName, StringComparison.Ordinal);
        });

        return results;
    }

    /// <summary>
    /// Any exception is swallowed, so one unreadable device cannot stop the whole scan.
    /// </summary>
    private static string SafeGet(Func<string> f)
    {
        try
        { 
            return f() ?? string.Empty; 
        }
        catch (Exception)
        { 
            return string.Empty;
        }
    }

    private static int SafeInt(Func<int> f)
    { 
        try
        { 
            return f(); 
        }
        catch (Exception)
        { 
            return 0;
        }
    }
}
