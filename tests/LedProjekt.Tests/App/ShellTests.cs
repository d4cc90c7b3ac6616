/*
 * Tests the shell's plumbing around device discovery, shutdown and the app's data folder. The
 * ShellTests class runs discovery through TestHost into the LED controller. It checks that a
 * failed discovery keeps the previous devices, and that ShutdownCoordinator runs its steps in
 * order, once, and resumes after a failure. DataFolderTests redirects XDG_DATA_HOME to a temp
 * folder for each test. It then checks settings round-trips, the sensor history CSV format and
 * rotation, and where the compatibility report is saved and what it contains. The redirect changes
 * a process-wide environment variable, so that collection runs without parallelism.
 */
using System.Text.Json;
using LedProjekt.App.Diagnostics;
using LedProjekt.App.Services;
using LedProjekt.App.Settings;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.Tests.App;

/// <summary>What lies beneath the shell: discovery through the LED controller, and the orderly release.</summary>
public sealed class ShellTests
{
    [Fact]
    public async Task Discover_FindsTheStandInsDevicesFansAndSensors_AndHandsTheDevicesToTheController()
    {
        await using var host = new TestHost();
        int changed = 0;
        // Counts DevicesChanged so the test can prove one discovery raises it exactly once.
        host.Effects.Controller.DevicesChanged += () => changed++;

        var matrix = await host.DiscoverAsync();

        // Only devices from the OpenRGB provider are kept, in the order discovery lists them; ids
        // like "0:1" and plain "1" come from that provider.
        Assert.Equal(["0:0", "0:1", "1", "2"], matrix.Leds.Where(d => d.ProviderId == OpenRgbLedProvider.Id).Select(d => d.Id));
        Assert.Equal(3, matrix.Fans.Count(f => f.IsWritable));
        Assert.Equal(45, matrix.Sensors.Single(s => s.Id == "/amdcpu/0/temperature/0").CurrentValue);
        Assert.Equal(1, changed);
        var ram = matrix.Leds.Single(d => d.Id == "1");
        // Writing to a discovered device proves the controller took over the device list, not just
        // the matrix.
        await host.Effects.Controller.SetStaticAsync(ram, new RgbColor(0, 255, 0));
        Assert.Equal("static", host.Effects.Controller.GetState(ram)!.Mode);
    }

    [Fact]
    public async Task FailedDiscover_KeepsTheEarlierDevicesAndTheirState()
    {
        await using var host = new TestHost();
        var ram = (await host.DiscoverAsync()).Leds.Single(d => d.Id == "1");
        await host.Effects.Controller.SetStaticAsync(ram, new RgbColor(0, 0, 255));
        int changed = 0;
        host.Effects.Controller.DevicesChanged += () => changed++;

        // The factory throws before producing a matrix; the selector m => m.Leds is never reached.
        await Assert.ThrowsAsync<IOException>(() => host.Effects.Controller.DiscoverAsync<CapabilityMatrix>(
            () => throw new IOException("LHM weg"), m => m.Leds));

        // No event and unchanged state: the failed discovery replaced nothing.
        Assert.Equal(0, changed);
        Assert.Equal(new RgbColor(0, 0, 255), host.Effects.Controller.GetState(ram)!.Color);
        // Still a current device: the write is accepted, not refused as outdated.
        await host.Effects.Controller.SetOffAsync(ram);
    }

    [Fact]
    public async Task Shutdown_RunsTheStepsInOrderOnce_ForEveryCaller()
    {
        var log = new List<int>();
        var firstStep = new TaskCompletionSource();
        // The first step waits on a TaskCompletionSource, so both PrepareAsync calls below are
        // made while the first step is still running.
        var coordinator = new ShutdownCoordinator(
            async () => { await firstStep.Task; log.Add(0); },
            () => { log.Add(1); return Task.CompletedTask; },
            () => { log.Add(2); return Task.CompletedTask; });

        var closing = coordinator.PrepareAsync();
        var restart = coordinator.PrepareAsync();
        firstStep.SetResult();
        await Task.WhenAll(closing, restart);

        // Every caller gets the same Task, including one that arrives after completion, and the
        // log shows each step ran only once.
        Assert.Same(closing, restart);
        Assert.Same(closing, coordinator.PrepareAsync());
        Assert.Equal([0, 1, 2], log);
    }

    [Fact]
    public async Task Shutdown_RetryResumesAtTheStepThatFailed()
    {
        var log = new List<string>();
        bool fanReleaseFails = true;
        var coordinator = new ShutdownCoordinator(
            () => { log.Add("api"); return Task.CompletedTask; },
            () =>
            {
                log.Add("fans");
                return fanReleaseFails ? Task.FromException(new IOException("Lüfter belegt")) : Task.CompletedTask;
            },
            () => { log.Add("lhm"); return Task.CompletedTask; });

        // The first call runs "api" and then fails at "fans".
        var failed = await Assert.ThrowsAsync<IOException>(coordinator.PrepareAsync);
        Assert.Equal("Lüfter belegt", failed.Message);
        fanReleaseFails = false;
        await coordinator.PrepareAsync();

        // The retry starts at "fans": "api" is not repeated, and "lhm" runs only once the fans
        // succeed.
        Assert.Equal(["api", "fans", "fans", "lhm"], log);
    }
}

/// <summary>Runs alone: points the app's data folder (LOCALAPPDATA, XDG_DATA_HOME on Linux) at a temp folder.</summary>
[CollectionDefinition(nameof(DataFolderTests), DisableParallelization = true)]
public sealed class DataFolderCollection;

/// <summary>Settings and the compatibility report, written under the app's data folder as the App writes them.</summary>
[Collection(nameof(DataFolderTests))]
public sealed class DataFolderTests : IDisposable
{
    /// <summary>
    /// Saved so Dispose can restore it; null restores "unset".
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _data = Directory.CreateTempSubdirectory("ledprojekt-data-").FullName;

    public DataFolderTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // Never write into a real profile (where the folder does not follow the variable).
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != _data)
            throw new InvalidOperationException("The app data folder does not follow XDG_DATA_HOME here.");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Deletes everything the tests wrote, including the LedProjekt subfolder.
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void Settings_ThemeAndNavigationStyleAreSavedAndLoadedBack()
    {
        var store = new SettingsStore();
        store.Save(AppSettings.Default with { ActiveTheme = "Glass", NavigationStyle = "TopTabs" });

        // A second store instance proves the values come from disk, not from memory.
        var loaded = new SettingsStore().Load();

        Assert.Equal(Path.Combine(_data, "LedProjekt", "settings.json"), store.FilePath);
        Assert.Equal(("Glass", "TopTabs"), (loaded.ActiveTheme, loaded.NavigationStyle));
    }

    [Fact]
    public void Settings_OldFileGetsTheSidebar_AndABrokenFileTheDefaults()
    {
        var store = new SettingsStore();
        // A file without NavigationStyle gets the Sidebar default, while its other fields are
        // kept.
        File.WriteAllText(store.FilePath, """{"ActiveTheme":"Gaming"}""");
        var old = store.Load();
        // Truncated JSON: Load falls back to AppSettings.Default entirely rather than throwing.
        File.WriteAllText(store.FilePath, """{"ActiveTheme":""");
        var broken = store.Load();

        Assert.Equal(("Gaming", "Sidebar"), (old.ActiveTheme, old.NavigationStyle));
        Assert.Equal(("DarkPro", "Sidebar", 8), (broken.ActiveTheme, broken.NavigationStyle, broken.FavoriteColors.Count));
    }

    [Fact]
    public void SensorHistory_WritesThrottledRows_KeepsTheDaysColumns_AndDeletesOldDays()
    {
        var logger = new SensorHistoryLogger { Enabled = true };
        Directory.CreateDirectory(logger.Directory);
        // A file named by a past day is deleted on write; a file whose name holds no date must
        // survive.
        var old = Path.Combine(logger.Directory, "verlauf-2000-01-01.csv");
        var notADay = Path.Combine(logger.Directory, "verlauf-notizen.csv");
        File.WriteAllText(old, "");
        File.WriteAllText(notADay, "");

        // Rows are ordered by /a before /b although given in reverse. The ';' in "B;x" becomes ','
        // because ';' is the separator. A null value leaves an empty field.
        logger.Append([("/b", "B;x", 12.34), ("/a", "A", null)]);
        // Dropped because it comes within the throttle interval of the first row, so the file
        // holds two header lines plus two data rows.
        logger.Append([("/a", "A", 1.0), ("/b", "B", 2.0)]); // within the interval: dropped
        // A restart on the same day keeps the file's columns: /c is left out, missing /b stays empty.
        new SensorHistoryLogger { Enabled = true }.Append([("/c", "C", 9.0), ("/a", "A", 5.0)]);

        var lines = File.ReadAllLines(Path.Combine(logger.Directory, $"verlauf-{DateTime.Now:yyyy-MM-dd}.csv"));
        Assert.Equal(4, lines.Length);
        Assert.Equal(["Zeit;A;B,x", "id;/a;/b"], lines[..2]);
        // 12.34 is written with one decimal and a comma separator as "12,3"; the row starts with
        // the time and the empty /a field.
        Assert.EndsWith(";;12,3", lines[2]);
        // The new logger adopts the existing header (/a, /b): /c has no column, and /b stays empty
        // after "5,0".
        Assert.EndsWith(";5,0;", lines[3]);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(notADay));
    }

    [Fact]
    public async Task CompatibilityReport_FromDiscoveryAndHidScan_IsSavedUnderReports()
    {
        await using var host = new TestHost();
        var discovered = await host.DiscoverAsync();
        // A device that only the HID enumerator saw: listed, but not drivable.
        var matrix = discovered with { Leds = [.. discovered.Leds, new LedDevice("hid:1532:0084", "Mouse", "Razer", 0, UnknownHidLedProvider.Id)] };
        var hid = HidScannerService.Scan();
        var lhm = host.Lhm.SnapshotHardwareInfo();

        // The first timestamp becomes GeneratedUtc; the second sets the file name.
        var report = CompatibilityReport.Build(matrix, hid, lhm, runningAsAdmin: false, host.Lhm.ReopenCount,
            new DateTimeOffset(2024, 1, 5, 8, 30, 15, TimeSpan.Zero));
        // The same instant as the generation time, written at +01:00: the file name uses this
        // offset's clock time, 093015, not the UTC 083015.
        var path = CompatibilityReport.Save(report, new DateTimeOffset(2024, 1, 5, 9, 30, 15, TimeSpan.FromHours(1)));

        // ControllableLedDevices is one less than LedDevices, because of the unknown HID device.
        Assert.Equal(new CompatibilityReport.ReportSummary(
                LedDevices: matrix.Leds.Count, ControllableLedDevices: matrix.Leds.Count - 1,
                TotalLeds: matrix.Leds.Sum(d => d.LedCount), Fans: 3, WritableFans: 3,
                Sensors: matrix.Sensors.Count, TemperatureSensors: matrix.Sensors.Count(s => s.Kind == SensorKind.Temperature),
                HidDevices: hid.Count),
            report.Summary);
        Assert.False(report.Leds.Single(l => l.ProviderId == UnknownHidLedProvider.Id).Supported);
        Assert.Equal(lhm.Select(h => (h.Name, h.SensorTotal)), report.LhmHardware.Select(c => (c.Name, c.Sensors)));
        Assert.Equal(Path.Combine(_data, "LedProjekt", "reports", "auralis-compat-20240105-093015.json"), path);
        var saved = JsonSerializer.Deserialize<CompatibilityReport.ReportRoot>(File.ReadAllText(path))!;
        // GeneratedUtc is stored as round-trip ISO 8601 text with a +00:00 offset.
        Assert.Equal((report.Summary, "2024-01-05T08:30:15.0000000+00:00"), (saved.Summary, saved.GeneratedUtc));
    }
}
