/*
 * Turns discovered LED devices, fans, sensors, HID devices and hardware-monitor chips into a tree
 * of records, writes it as indented JSON under local app data, and can open Explorer on the
 * result. Build maps each input list into report entries and derives summary counts from those
 * mapped lists. Save serializes the record and returns the file path, which RevealInExplorer
 * takes. Callers pass the timestamps in, so generation time and file name come from the caller
 * rather than the clock.
 */
using System.Diagnostics;
using System.Reflection;

namespace LedProjekt.App.Diagnostics;

public static class CompatibilityReport
{
    /// <summary>
    /// Build a JSON-serializable snapshot of the current hardware discovery
    /// state. Pure builder with no I/O so the test can pin the wire format.
    /// </summary>
    public static ReportRoot Build(
        LedProjekt.Core.Capability.CapabilityMatrix matrix,
        System.Collections.Generic.IReadOnlyList<Hardware.Discovery.HidDeviceInfo> hidDevices,
        System.Collections.Generic.IReadOnlyList<Hardware.Lhm.LhmHardwareInfo> lhmHardware,
        bool runningAsAdmin,
        int lhmReopenCount,
        System.DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(matrix);

        // ToList materializes each mapped list once, so the summary counts below read the same
        // entries that go into the report.
        var leds = matrix.Leds.Select(d => new LedEntry(
            d.Id, d.Name, d.Vendor, d.LedCount, d.ProviderId,
            // "unknown-hid" means a HID enumerator saw the device but the
            // backend doesn't know how to drive it. Call that out so user
            // reports make sense (we have VID/PID info but no driver).
            Supported: !string.Equals(d.ProviderId, "unknown-hid", StringComparison.Ordinal)
        )).ToList();

        var fans = matrix.Fans.Select(f => new FanEntry(
            f.Id, f.Name, f.IsWritable, f.CurrentRpm, f.ProviderId)).ToList();

        // Kind is stored as the enum's name, and the TemperatureSensors count matches it ordinally
        // against "Temperature", so that count depends on the enum member keeping exactly that
        // name.
        var sensors = matrix.Sensors.Select(s => new SensorEntry(
            s.Id, s.Name, s.Kind.ToString(), s.Unit, s.CurrentValue, s.ProviderId
        )).ToList();

        var hid = hidDevices.Select(h => new HidEntry(
            h.VidHex, h.PidHex, h.VendorLabel, h.ProductName, h.Manufacturer, h.Status.ToString()
        )).ToList();

        // Fields are renamed on the way out: SensorTotal becomes Sensors, TemperatureCount becomes
        // Temperatures and FanCount becomes Fans in the JSON.
        var lhm = lhmHardware.Select(h => new LhmChip(
            h.Name, h.HardwareType, h.SensorTotal, h.TemperatureCount, h.FanCount
        )).ToList();

        // Host details are read when Build runs, so they describe the machine producing the
        // report.
        var system = new SystemInfo(
            Os: System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            OsArchitecture: System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture: System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            ProcessorCount: Environment.ProcessorCount,
            DotNetVersion: System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            MachineName: Environment.MachineName,
            RunningAsAdmin: runningAsAdmin,
            LhmReopenCount: lhmReopenCount);

        // Counts come from the mapped lists. For example, two LED devices with 8 and 0 LEDs, where
        // the second has provider "unknown-hid", give LedDevices 2, ControllableLedDevices 1 and
        // TotalLeds 8. Unsupported devices still add to TotalLeds.
        var summary = new ReportSummary(
            LedDevices: leds.Count,
            ControllableLedDevices: leds.Count(l => l.Supported),
            TotalLeds: leds.Sum(l => l.LedCount),
            Fans: fans.Count,
            WritableFans: fans.Count(f => f.Writable),
            Sensors: sensors.Count,
            TemperatureSensors: sensors.Count(s => string.Equals(s.Kind, "Temperature", StringComparison.Ordinal)),
            HidDevices: hid.Count);

        // GeneratedUtc uses the round-trip "o" format, which keeps the offset of whatever nowUtc
        // carries.
        return new ReportRoot(
            Tool: "Auralis",
            SchemaVersion: "1",
            AppVersion: AppVersion(),
            GeneratedUtc: nowUtc.ToString("o"),
            System: system,
            LhmHardware: lhm,
            Leds: leds,
            Fans: fans,
            Sensors: sensors,
            HidDevices: hid,
            Summary: summary);
    }

    /// <summary>
    /// Shared by every Save call. Null values such as a missing fan Rpm or sensor Value are left
    /// out of the JSON instead of being written as null. Property names keep their declared
    /// PascalCase because no naming policy is set.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Persist the report under
    /// <c>%LOCALAPPDATA%\LedProjekt\reports\auralis-compat-&lt;timestamp&gt;.json</c>.
    /// </summary>
    public static string Save(ReportRoot report, DateTimeOffset nowLocal)
    {
        ArgumentNullException.ThrowIfNull(report);
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LedProjekt", "reports");
        // CreateDirectory also builds any missing parent folders and does nothing if the folder
        // already exists.
        System.IO.Directory.CreateDirectory(dir);
        // The stamp resolves to the second, so two saves within the same second produce the same
        // path, and WriteAllText overwrites the earlier file.
        var stamp = nowLocal.ToString("yyyyMMdd-HHmmss");
        var path = System.IO.Path.Combine(dir, $"auralis-compat-{stamp}.json");
        var json = System.Text.Json.JsonSerializer.Serialize(report, JsonOpts);
        System.IO.File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Open the directory containing <paramref name="path"/> in Explorer with
    /// the file pre-selected. Best‑effort — failures are swallowed.
    /// </summary>
    public static void RevealInExplorer(string path)
    {
        try
        {
            // The path is quoted after /select, so spaces in it survive. Any exception from
            // starting the process is caught and discarded.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // no-op
        }
    }

    private static string AppVersion()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Falls back in order: informational version attribute, then the assembly name's version,
        // then the literal "unknown".
        return assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// The JSON object keys follow these parameter names, so renaming a parameter changes the file
    /// format.
    /// </summary>
    public sealed record ReportRoot(
        string Tool, string SchemaVersion, string AppVersion, string GeneratedUtc,
        SystemInfo System, IReadOnlyList<LhmChip> LhmHardware,
        IReadOnlyList<LedEntry> Leds, IReadOnlyList<FanEntry> Fans,
        IReadOnlyList<SensorEntry> Sensors, IReadOnlyList<HidEntry> HidDevices,
        ReportSummary Summary);

    public sealed record SystemInfo(
        string Os, string OsArchitecture, string ProcessArchitecture,
        int ProcessorCount, string DotNetVersion, string MachineName,
        bool RunningAsAdmin, int LhmReopenCount);

    public sealed record LhmChip(string Name, string Type, int Sensors, int Temperatures, int Fans);

    public sealed record LedEntry(
        string Id, string Name, string Vendor, int LedCount, string ProviderId, bool Supported);

    public sealed record FanEntry(string Id, string Name, bool Writable, int? Rpm, string ProviderId);

    public sealed record SensorEntry(string Id, string Name, string Kind, string Unit, double? Value, string ProviderId);

    public sealed record HidEntry(
        string Vid, string Pid, string Vendor, string Product, string Manufacturer, string Status);

    public sealed record ReportSummary(
        int LedDevices, int ControllableLedDevices, int TotalLeds,
        int Fans, int WritableFans, int Sensors, int TemperatureSensors, int HidDevices);
}
