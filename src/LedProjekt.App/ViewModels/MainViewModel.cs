/*
 * Ties LED control, fan control, sensor readouts, settings and diagnostics together behind one WPF
 * view model. Discover runs detection with one LHM retry and one OpenRGB restart retry through the
 * LED controller, then rebuilds the LED, fan and sensor collections that the views bind to. After
 * that, a one-second dispatcher timer polls fan state, sensor values, CPU dies, dashboard tiles
 * and the optional sensor history. Colour edits flow from ColorHex and SelectedColor into the
 * device rows and, with live apply on, into a background loop that keeps only the newest pending
 * colour. Settings live in one immutable record that each change replaces with `with` and saves,
 * while suppress flags keep constructor seeding from writing back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LedProjekt.App.FanControl;
using LedProjekt.App.Logging;
using LedProjekt.App.Services;
using LedProjekt.App.Settings;
using LedProjekt.App.Themes;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Cpu;
using LedProjekt.Core.Effects;
using LedProjekt.Core.FanCurves;
using LedProjekt.Hardware.Cpu;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Lhm;
using LedProjekt.Hardware.Providers;
using System.Diagnostics;
using System.Windows.Threading;
using LedController = LedProjekt.App.Services.LedController;
using EffectRunner = LedProjekt.App.FxControl.EffectRunner;
using HostEffectCatalog = LedProjekt.App.FxControl.HostEffectCatalog;

namespace LedProjekt.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs capability detection. Its Latest snapshot is reused when the LED controller reports a
    /// device change, so a hotplug needs no fresh detection pass.
    /// </summary>
    private readonly CapabilityDetector _detector;
    private readonly OpenRgbLedProvider _ledProvider;
    /// <summary>
    /// Built once in the constructor from the OpenRGB provider and the optional Aura Direct
    /// provider. The effect runner resolves providers through it by provider id.
    /// </summary>
    private readonly LedProviderRouter _providerRouter;
    /// <summary>
    /// Either injected or created in the constructor. Every LED write in this class goes through
    /// its Controller.
    /// </summary>
    private readonly EffectRunner _effectRunner;
    /// <summary>
    /// True only when the constructor created the runner itself. Dispose disposes the runner only
    /// in that case and leaves an injected runner to its owner.
    /// </summary>
    private readonly bool _ownsEffectRunner;
    private LedController LedController => _effectRunner.Controller;
    private readonly FanController? _fanController;
    private readonly LhmSensorProvider? _sensorProvider;
    private readonly CcdMonitor? _ccdMonitor;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// Ticks every 1000 ms into RefreshFanLiveStateAsync. It is started only by Discover or by
    /// turning the fan controller on, so nothing is polled before then.
    /// </summary>
    private readonly DispatcherTimer _fanPollTimer;
    private readonly FanPresetStore _fanPresetStore = new();
    private readonly SensorHistoryLogger _sensorHistory = new();
    /// <summary>
    /// Replaced as a whole with `with` and then saved on every change. Each persist callback and
    /// hook therefore starts from the latest record and keeps the fields it does not touch.
    /// </summary>
    private AppSettings _settings = AppSettings.Default;
    /// <summary>
    /// Created lazily by the first speed or brightness change and reused after that.
    /// ResetLedSelection and Dispose stop it.
    /// </summary>
    private DispatcherTimer? _effectParamDebounce;
    /// <summary>
    /// Keeps the exact delegate passed to AppLogger.Subscribe, because Unsubscribe in Dispose needs
    /// the same instance.
    /// </summary>
    private Action<string>? _logSink;
    /// <summary>
    /// Set while the constructor seeds the fan toggles from the controller's profiles. The two
    /// change hooks then skip writing the same values back.
    /// </summary>
    private bool _suppressFanControllerWrite;
    /// <summary>
    /// Set while the constructor loads SensorLoggingEnabled from settings, so the change hook
    /// neither saves again nor overwrites the status line.
    /// </summary>
    private bool _suppressSensorLoggingPersist;
    /// <summary>
    /// Set while the constructor loads the theme and navigation style, so their hooks do not call
    /// PersistSettings during startup.
    /// </summary>
    private bool _suppressThemePersist;

    /// <summary>
    /// Compared ordinally wherever it is matched. RefreshFanPresetNames puts it first in the list,
    /// DeleteFanPreset refuses it, and SaveFanPreset rejects any user name starting with the star.
    /// </summary>
    public const string BuiltInTowerPresetName = "★ Leiser Tower (140er-Case + AIO)";

    // Live colour apply while the picker is dragged. Rapid updates collapse
    // into one pending colour which a single background loop drains.
    private PendingLedColor? _liveApplyPending;
    /// <summary>
    /// Guards both _liveApplyPending and _liveApplyRunning. The pair must change together, or a
    /// queued colour could be left with no loop to drain it.
    /// </summary>
    private readonly object _liveApplyGate = new();
    /// <summary>
    /// True from the moment QueueLiveApply decides to start a loop until the loop finds nothing
    /// pending or crashes. This keeps at most one drain loop alive.
    /// </summary>
    private bool _liveApplyRunning;

    /// <summary>
    /// The colour, the resolved device list and the brightness are all captured when the colour is
    /// queued, so a later selection change does not retarget a colour that is already pending.
    /// </summary>
    private sealed record PendingLedColor(
        System.Windows.Media.Color Color,
        Core.Capability.LedDevice[] Devices,
        double InitialBrightness);

    /// <summary>
    /// Called before the LED rows are rebuilt and on hotplug. It stops a pending slider update and
    /// drops any queued live colour, so neither reaches device objects from the old list. A loop
    /// that is mid-write finishes its current snapshot and then exits because nothing is pending.
    /// </summary>
    private void ResetLedSelection()
    {
        // Effects are explicit — changing color or target must not silently
        // tear down an effect the user is running on other devices.
        _effectParamDebounce?.Stop();
        lock (_liveApplyGate)
        {
            _liveApplyPending = null;
        }
        // Clearing the selection runs OnSelectedDeviceChanged, which unmarks IsSelected on the old
        // row.
        SelectedDevice = null;
    }

    private bool _disposed;

    /// <summary>
    /// Called from OnSelectedColorChanged while LiveApply is on. Each call overwrites the pending
    /// colour, so only the newest colour since the last drain is written. For example, five picker
    /// moves within one 16 ms pause produce a single device write with the fifth colour.
    /// </summary>
    private void QueueLiveApply(System.Windows.Media.Color color)
    {
        bool needStart;
        lock (_liveApplyGate)
        {
            // Targets the selected row, or every LED row when none is selected. Rows with the
            // unknown-hid provider or zero LEDs are filtered out, so the loop only writes to
            // devices that can take a colour.
            var target = SelectedDevice != null
                ? [SelectedDevice]
                : LedDevices.ToArray();
            _liveApplyPending = new PendingLedColor(
                color,
                target.Where(t => t.ProviderId != "unknown-hid" && t.LedCount > 0)
                      .Select(t => t.Device)
                      .ToArray(),
                EffectBrightness);
            // The start decision and the flag flip happen under the same lock, so two rapid
            // callers cannot both start a loop.
            needStart = !_liveApplyRunning;
            if (needStart) _liveApplyRunning = true;
        }
        if (needStart)
            // Task.Run keeps the device writes off the UI thread.
            _ = Task.Run(LiveApplyLoopAsync);
    }

    /// <summary>
    /// Drains pending colours one snapshot at a time and exits when none is left. It clears the
    /// running flag under the same lock that QueueLiveApply checks, so a colour queued right after
    /// the last drain starts a new loop instead of being stranded.
    /// </summary>
    private async Task LiveApplyLoopAsync()
    {
        try
        {
            while (true)
            {
                PendingLedColor? snapshot;
                lock (_liveApplyGate)
                {
                    if (_liveApplyPending == null)
                    {
                        _liveApplyRunning = false;
                        return;
                    }
                    // Taking the snapshot and clearing the slot happen together, so a colour
                    // queued during the following device writes is picked up on the next pass.
                    snapshot = _liveApplyPending;
                    _liveApplyPending = null;
                }
                // ConfigureAwait(false) keeps the loop on the thread pool. Device writes and the
                // pause after them therefore never wait on the UI dispatcher.
                await ApplyLiveColorAsync(snapshot).ConfigureAwait(false);
                // Pacer: ~60 Hz.
                await Task.Delay(16).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // ApplyLiveColorAsync already catches per-device errors, so this catch only sees
            // failures outside those writes. It resets the running flag so the next queued colour
            // can start a fresh loop.
            AppLogger.Error("LiveApply loop crashed", ex);
            lock (_liveApplyGate)
            {
                _liveApplyRunning = false;
            }
        }
    }

    /// <summary>
    /// Writes to the devices one after another. A failing device is logged and the remaining
    /// devices are still written.
    /// </summary>
    private async Task ApplyLiveColorAsync(PendingLedColor pending)
    {
        // UpdateColorAsync (not SetStaticAsync) so an active screen-sync /
        // audio-sync effect can restart against the new color instead of being
        // wiped to a static color.
        var c = pending.Color;
        var rgb = new RgbColor(c.R, c.G, c.B);
        foreach (var device in pending.Devices)
        {
            try
            {
                // Passes the default cancellation token, so a write that has started is not
                // abandoned when a newer colour arrives.
                await LedController.UpdateColorAsync(device, rgb, pending.InitialBrightness, default).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"  LiveApply FAIL {device.Name}: {ex.Message}", ex);
            }
        }
    }

    [RelayCommand]
    private Task ApplyColorAsync() => ApplyColorToTargetAsync();

    // Applies the picked colour to the selected device, or to every device
    // when none is selected.
    private async Task ApplyColorToTargetAsync()
    {
        // An empty list means Discover has not run or found nothing. The method returns before
        // IsBusy is set, so the busy state is not shown.
        if (LedDevices.Count == 0)
        {
            StatusMessage = "Keine LED-Devices erkannt. Erst 'Hardware erkennen' klicken.";
            AppLogger.Warn("ApplyColor: no devices");
            return;
        }

        // The finally block resets IsBusy on both the single-device return and the loop path.
        IsBusy = true;
        try
        {
            if (SelectedDevice != null)
            {
                StatusMessage = await ApplyToVmAsync(SelectedDevice).ConfigureAwait(true)
                    ? $"Farbe {SelectedDevice.DesiredColorHex} auf '{SelectedDevice.Name}' gesetzt."
                    : $"Farbe {SelectedDevice.DesiredColorHex} auf '{SelectedDevice.Name}' fehlgeschlagen (siehe Log).";
                return;
            }

            var count = 0;
            foreach (var d in LedDevices)
            {
                // This overwrites any colour set on an individual row with SelectedColor before
                // the write.
                d.DesiredColor = SelectedColor;
                // Only successful writes are counted. Skipped unknown-hid or zero-LED rows still
                // count in the total, so four rows with one skipped and three written report 3/4.
                if (await ApplyToVmAsync(d).ConfigureAwait(true)) count++;
            }
            StatusMessage = $"Farbe {ColorHex} auf {count}/{LedDevices.Count} Devices gesetzt.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ApplyDeviceColorAsync(LedDeviceViewModel vm)
    {
        // Row command; a null parameter from the binding does nothing.
        if (vm == null) return Task.CompletedTask;
        return ApplyToVmAsync(vm);
    }

    /// <summary>
    /// Returns whether the device took the colour, so callers can count successes. Unknown-hid rows
    /// return false silently, zero-LED rows log a warning, and exceptions are logged and turned
    /// into false.
    /// </summary>
    private async Task<bool> ApplyToVmAsync(LedDeviceViewModel vm)
    {
        if (vm.ProviderId == "unknown-hid") return false;
        if (vm.LedCount == 0)
        {
            AppLogger.Warn($"  skipped '{vm.Name}': ledCount=0");
            return false;
        }

        var color = new RgbColor(vm.DesiredColor.R, vm.DesiredColor.G, vm.DesiredColor.B);
        try
        {
            // Uses UpdateColorAsync like the live path, with the current EffectBrightness as
            // passed, and keeps the UI context for the status update that follows.
            await LedController.UpdateColorAsync(vm.Device, color, EffectBrightness).ConfigureAwait(true);
            AppLogger.Info($"  OK {vm.Name}: {vm.LedCount} LEDs -> {vm.DesiredColorHex} ({vm.ProviderId})");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"  FAIL {vm.Name}: {ex.Message}", ex);
            return false;
        }
    }

    [RelayCommand]
    private async Task ApplyDeviceModeAsync(LedDeviceViewModel vm)
    {
        // A null row or a blank mode name does nothing. Non-OpenRGB rows also return silently,
        // because the mode list comes only from the OpenRGB provider.
        if (vm == null || string.IsNullOrWhiteSpace(vm.ModeName)) return;
        if (vm.ProviderId != "openrgb")
        {
            return;
        }

        try
        {
            // Recorded as a hardware write with no context, so the controller state holds
            // the mode name and no effect ticker.
            await LedController.WriteHardwareAsync(
                [vm.Device],
                () => _ledProvider.SetEffectModeAsync(vm.Device, vm.ModeName, CancellationToken.None),
                "hardware", includeSiblingZones: true, effectId: vm.ModeName, context: null).ConfigureAwait(true);
            AppLogger.Info($"  OK mode '{vm.ModeName}' on '{vm.Name}'");
            StatusMessage = $"Modus '{vm.ModeName}' auf '{vm.Name}' gesetzt.";
        }
        catch (Exception ex)
        {
            AppLogger.Error($"  FAIL mode '{vm.ModeName}' on '{vm.Name}': {ex.Message}", ex);
            StatusMessage = "Modus-Fehler: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ApplyEffect(string? effectId)
    {
        // The ids "static" and "off" are matched case-insensitively and painted here. Any other id
        // is looked up in EffectRegistry first and then in HostEffectCatalog, so on a duplicate id
        // the registry entry wins.
        if (string.IsNullOrWhiteSpace(effectId)) return;

        var selected = SelectedDevice;
        // A selected row with no addressable LEDs is refused outright. Without a selection, only
        // rows that are not unknown-hid and have LEDs become targets.
        if (selected != null && selected.LedCount <= 0)
        {
            StatusMessage = $"'{selected.Name}' hat keine adressierbaren LEDs.";
            return;
        }
        var targets = selected != null
            ? [selected]
            : LedDevices.Where(d => d.ProviderId != "unknown-hid" && d.LedCount > 0).ToArray();
        if (targets.Length == 0)
        {
            StatusMessage = "Keine steuerbaren LED-Devices erkannt. Erst 'Hardware erkennen' klicken.";
            return;
        }

        var isStatic = string.Equals(effectId, "static", StringComparison.OrdinalIgnoreCase);
        var isOff = string.Equals(effectId, "off", StringComparison.OrdinalIgnoreCase);
        if (isStatic || isOff)
        {
            // The success count is shown only in the multi-device message. The single-device
            // message reports success even if that one paint failed and was only logged.
            var painted = await PaintStaticAsync(targets, isOff).ConfigureAwait(true);
            StatusMessage = isOff
                ? targets.Length == 1 ? $"'{targets[0].Name}' ausgeschaltet." : $"{painted}/{targets.Length} Devices ausgeschaltet."
                : targets.Length == 1 ? $"Statische Farbe auf '{targets[0].Name}' gesetzt." : $"Statische Farbe auf {painted}/{targets.Length} Devices gesetzt.";
            return;
        }

        var effect = EffectRegistry.Find(effectId) ?? HostEffectCatalog.Find(effectId);
        if (effect == null)
        {
            StatusMessage = $"Unbekannter Effekt '{effectId}'.";
            return;
        }

        // The palette seed comes from the selected row's colour, or from the picked colour when
        // every device is targeted.
        var context = BuildEffectContext(selected);

        // Run one effect on N devices with the same context. A refusal (e.g. a device from an
        // outdated discovery) goes to the status line instead of escaping the command.
        try
        {
            // Temperature is passed as a method delegate, so the controller reads the current
            // reading each time it needs one rather than a value frozen at start.
            await LedController.StartEffectAsync(
                targets.Select(t => t.Device),
                effect,
                context,
                temperature: ReadEffectTempC).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"  FAIL effect '{effect.Id}': {ex.Message}", ex);
            StatusMessage = "Effekt-Fehler: " + ex.Message;
            return;
        }

        StatusMessage = targets.Length == 1
            ? $"Effekt '{effect.Name}' läuft auf '{targets[0].Name}'."
            : $"Effekt '{effect.Name}' läuft auf {targets.Length} Geräten.";
    }

    /// <summary>Thermal-modulater input. Hottest of CPU/GPU so a hot card
    /// can drive an amber shift even when the CPU is cool.</summary>
    private double? ReadEffectTempC()
    {
        // Both temperatures stay 0 until the first poll finds a reading, so the method returns
        // null then. With CPU 55 and GPU 72 it returns 72.
        var hottest = Math.Max(CpuTemp, GpuTemp);
        return hottest > 0 ? hottest : null;
    }

    /// <summary>
    /// Speed is clamped to 0.1..5.0 and brightness to 0..1 before the effect sees them. A speed
    /// slider value of 7 becomes 5.0 and a brightness of -0.2 becomes 0. The fourth context
    /// argument is passed as null.
    /// </summary>
    private EffectContext BuildEffectContext(LedDeviceViewModel? vm)
    {
        // The device's colour, else the picked colour, seeds the effect palette.
        var themeColor = vm?.DesiredColor ?? SelectedColor;
        var theme = new RgbColor(themeColor.R, themeColor.G, themeColor.B);
        return new EffectContext(
            theme,
            Math.Clamp(EffectSpeed, 0.1, 5.0),
            Math.Clamp(EffectBrightness, 0.0, 1.0),
            null);
    }

    // Static / Aus, one device after the other. Returns success count.
    private async Task<int> PaintStaticAsync(LedDeviceViewModel[] targets, bool off)
    {
        // Brightness is clamped once for the whole batch. Each device gets its own DesiredColor
        // rather than SelectedColor, and the off path ignores the colour entirely.
        var brightness = Math.Clamp(EffectBrightness, 0.0, 1.0);
        var ok = 0;
        foreach (var vm in targets)
        {
            var color = new RgbColor(vm.DesiredColor.R, vm.DesiredColor.G, vm.DesiredColor.B);
            try
            {
                if (off)
                    await LedController.SetOffAsync(vm.Device).ConfigureAwait(true);
                else
                    await LedController.SetStaticAsync(vm.Device, color, brightness).ConfigureAwait(true);
                // Counted only when the controller call returns without throwing. A failing device
                // is logged and the loop moves on to the next one.
                ok++;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"  FAIL solid on '{vm.Name}': {ex.Message}", ex);
            }
        }
        return ok;
    }

    // Speed/brightness sliders fire OnPropertyChanged on every pixel of
    // drift. 300 ms collapses the burst into one parameter update.
    private void RestartActiveEffectDebounced()
    {
        // The timer and its Tick handler are created once, so later slider moves only restart the
        // same timer.
        if (_effectParamDebounce == null)
        {
            _effectParamDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            _effectParamDebounce.Tick += async (_, _) =>
            {
                // Stopping first makes each burst fire exactly once. Targets are read at fire
                // time, so a selection change during the 300 ms is honoured.
                _effectParamDebounce.Stop();
                var targets = SelectedDevice != null
                    ? [SelectedDevice]
                    : LedDevices.ToArray();
                foreach (var d in targets)
                {
                    if (d.ProviderId == "unknown-hid" || d.LedCount <= 0) continue;
                    // Only update devices actually running a ticker — do not
                    // start one when the user just dragged a slider.
                    if (LedController.GetState(d.Device) == null) continue;
                    try
                    {
                        // Values go to the controller as they stand on the view model. Per-device
                        // failures are only warnings, so one bad device does not block the others.
                        await LedController.UpdateParametersAsync(d.Device, EffectSpeed, EffectBrightness).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"LED-Parameter: {ex.Message}");
                    }
                }
            };
        }
        // Stop followed by Start restarts the full 300 ms. Slider events at 0, 100 and 250 ms
        // therefore give one tick at 550 ms.
        _effectParamDebounce.Stop();
        _effectParamDebounce.Start();
    }

    // Palette (persisted via Settings/AppSettings.FavoriteColors).
    [RelayCommand]
    private void SaveCurrentAsFavorite()
    {
        // The duplicate check ignores case, so "#ff0000" and "#FF0000" count as one. Past 24
        // entries the oldest are removed from the front. Each Add or RemoveAt raises
        // CollectionChanged and persists, so adding a 25th colour saves twice.
        if (!FavoriteColors.Contains(ColorHex, StringComparer.OrdinalIgnoreCase))
        {
            FavoriteColors.Add(ColorHex);
            while (FavoriteColors.Count > 24)
                FavoriteColors.RemoveAt(0);
        }
    }

    [RelayCommand]
    private void RemoveFavorite(string? hex)
    {
        if (hex == null) return;
        // Matches ignoring case and then removes the stored string, whose casing may differ from
        // the parameter.
        var match = FavoriteColors.FirstOrDefault(c => string.Equals(c, hex, StringComparison.OrdinalIgnoreCase));
        if (match != null) FavoriteColors.Remove(match);
    }

    [RelayCommand]
    private void PickFavorite(string? hex)
    {
        if (hex == null) return;
        // Setting ColorHex goes through OnColorHexChanged into SelectedColor. From there the
        // colour reaches the device rows and, with live apply on, the devices themselves.
        ColorHex = hex;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        SelectedDevice = null;
    }

    private void LoadFavoritesFromDisk()
    {
        // The constructor calls this before subscribing OnFavoritesChanged. The flag also stops a
        // save if that order ever changes.
        _suppressFavoritePersist = true;
        try
        {
            foreach (var fav in _settings.FavoriteColors)
                FavoriteColors.Add(fav);
        }
        finally
        {
            _suppressFavoritePersist = false;
        }
    }

    private void OnFavoritesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any change to the favourites, including removals and trimming, rewrites the whole
        // settings record through PersistSettings.
        if (_suppressFavoritePersist) return;
        PersistSettings();
    }

    private bool _suppressFavoritePersist;

    private void RefreshCpuDies()
    {
        // Runs on every poll tick. Without a CCD monitor there is nothing to sample, and until the
        // monitor is initialised the tick is skipped.
        if (_ccdMonitor == null) return;
        try
        {
            if (!EnsureCpuMonitorInitialized()) return;
            // Die temperatures are matched by sensor name, never by cached index.
            var packages = CcdTemperatureMapper.Map(
                Sensors.Select(s => (s.Name, s.CurrentValue)));
            // Package temperatures are rebuilt from the current Sensors list on every tick and
            // handed to the monitor's Sample together with its topology.
            Cpu.Update(_ccdMonitor.Sample(packages), _ccdMonitor.Topology);
        }
        catch (Exception ex)
        {
            // Sampling failures are only warnings, so the rest of the poll tick still updates the
            // dashboard and the history.
            AppLogger.Warn($"CPU die sampling failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false while no CPU sensor name is known, for up to CpuNameWaitTicks calls. With
    /// attempts 0 through 4 the first five calls return false, and the sixth initialises with a
    /// null name. Once initialised, every later call returns true at once.
    /// </summary>
    private bool EnsureCpuMonitorInitialized()
    {
        if (_cpuInitialized) return true;
        var hardwareName = FindCpuHardwareName();
        if (hardwareName == null)
        {
            if (_cpuInitAttempts++ < CpuNameWaitTicks) return false;
            // Still no CPU row after ~5 s of repolling: the app stays usable.
        }
        // The name may still be null when the wait ran out; Initialize receives it as is. The
        // null-forgiving operator relies on RefreshCpuDies having checked _ccdMonitor.
        _ccdMonitor!.Initialize(hardwareName);
        _cpuInitialized = true;
        var topology = _ccdMonitor.Topology;
        // The topology and the monitor's unavailable reason reach the CPU panel whether or not the
        // topology is known.
        Cpu.ApplyTopology(topology, _ccdMonitor.UnavailableReason);
        if (topology.IsKnown)
        {
            AppLogger.Info($"CPU topology: {topology.ProcessorName}, {topology.Ccds.Count} die(s), {topology.LogicalProcessorCount} threads, base {topology.BaseFrequencyMhz} MHz, " +
                           $"V-Cache die: {(topology.HasVCacheDie ? "ja" : "nein")}");
            foreach (var ccd in topology.Ccds)
                AppLogger.Info($"  {ccd.Label}: {ccd.Cores.Count} cores / {ccd.LogicalProcessors.Count} threads, {ccd.L3CacheMegabytes} MB L3, CPUs {string.Join(",", ccd.LogicalProcessors.Select(p => p.GlobalIndex))}");
        }
        else
        {
            AppLogger.Warn($"CPU topology unavailable: {_ccdMonitor.UnavailableReason}");
        }
        return true;
    }

    // "AMD Ryzen 7 7800X3D — Temperaturen unsicher" → "AMD Ryzen 7 7800X3D".
    private string? FindCpuHardwareName()
    {
        // Takes the first sensor in the CPU group. An em dash at position 0, or no dash, keeps the
        // whole trimmed name, and a blank result moves on to the next CPU sensor.
        foreach (var sensor in Sensors)
        {
            if (!string.Equals(sensor.Group, "CPU", StringComparison.Ordinal)) continue;
            var separator = sensor.Name.IndexOf('—', StringComparison.Ordinal);
            var name = separator > 0 ? sensor.Name[..separator].Trim() : sensor.Name.Trim();
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return null;
    }

    public MainViewModel(
        CapabilityDetector detector,
        OpenRgbLedProvider ledProvider,
        AsusAuraDirectLedProvider? auraDirect = null,
        FanController? fanController = null,
        LhmSensorProvider? sensorProvider = null,
        LedProjekt.App.HomeAssistant.HomeAssistantBridge? haBridge = null,
        LedProjekt.App.Services.UpdateService? updateService = null,
        EffectRunner? effectRunner = null,
        CcdMonitor? ccdMonitor = null)
    {
        // Construction order matters. Event hooks come first, then the fan toggles are seeded from
        // the controller, settings are loaded, child view models, favourites, presets, virtual
        // sensors, logging and theme are set up, and the log sink, views, HID scan and OpenRGB
        // probe come last.
        _detector = detector;
        _ledProvider = ledProvider;
        _providerRouter = new LedProviderRouter(ledProvider, auraDirect);
        _ownsEffectRunner = effectRunner == null;
        // Without an injected runner, one is created here with ResolveProviderById as its provider
        // factory and AppLogger.Info as its log.
        _effectRunner = effectRunner ?? new EffectRunner(ResolveProviderById, msg => AppLogger.Info(msg));
        LedController.DevicesChanged += OnLedDevicesChanged;
        _effectRunner.StatusChanged += OnEffectStatusChanged;
        _fanController = fanController;
        _sensorProvider = sensorProvider;
        _ccdMonitor = ccdMonitor;
        _settingsStore = new SettingsStore();
        _fanPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        // The Tick lambda is async void. RefreshFanLiveStateAsync catches sensor failures itself,
        // so one bad poll does not stop the timer.
        _fanPollTimer.Tick += async (_, _) => await RefreshFanLiveStateAsync().ConfigureAwait(true);

        // Seed fan-page toggles from the controller's persisted profiles.
        // Suppressed so the seeding doesn't write back into the controller.
        if (_fanController != null)
        {
            _suppressFanControllerWrite = true;
            try
            {
                // These two toggles come from the fan controller's persisted profiles, not from
                // AppSettings.
                FanControllerEnabled = _fanController.Profiles.ControllerEnabled;
                FanTickIntervalMs = _fanController.Profiles.TickIntervalMs;
            }
            finally { _suppressFanControllerWrite = false; }
        }

        // Loaded after the fan seeding, because that seeding does not read AppSettings.
        _settings = _settingsStore.Load();
        // Each child view model gets a persist callback that swaps its own section into _settings
        // and saves the whole record. The Home Assistant callback also pushes the new settings to
        // the bridge when one exists.
        HomeAssistant = new HomeAssistantViewModel(
            _settings.HomeAssistant,
            haBridge,
            persist: updated =>
            {
                _settings = _settings with { HomeAssistant = updated };
                _settingsStore.Save(_settings);
                haBridge?.ApplySettings(updated);
            });
        Network = new NetworkViewModel(
            _settings.Network,
            persist: updated =>
            {
                _settings = _settings with { Network = updated };
                _settingsStore.Save(_settings);
            });
        About = new AboutUpdateViewModel(
            updateService ?? new LedProjekt.App.Services.UpdateService(_settings.Updates.Channel),
            _settings.Updates,
            persist: updated =>
            {
                _settings = _settings with { Updates = updated };
                _settingsStore.Save(_settings);
            });
        // Favourites are loaded before the CollectionChanged handler is attached, so startup does
        // not write settings.
        LoadFavoritesFromDisk();
        FavoriteColors.CollectionChanged += OnFavoritesChanged;
        RefreshFanPresetNames();
        // Virtual sensor definitions reach the fan controller before any Discover, so saved
        // profiles that reference them can resolve.
        PushVirtualSensorsToController();
        _suppressSensorLoggingPersist = true;
        try { SensorLoggingEnabled = _settings.SensorLoggingEnabled; }
        finally { _suppressSensorLoggingPersist = false; }
        // Set explicitly because the change hook does not fire when the saved value equals the
        // default true.
        _sensorHistory.Enabled = SensorLoggingEnabled;
        _suppressThemePersist = true;
        try
        {
            ActiveTheme = _settings.ActiveTheme;
            NavigationStyle = _settings.NavigationStyle;
        }
        finally { _suppressThemePersist = false; }

        // AppLogger may call the sink from any thread, so each line is posted to the dispatcher
        // with BeginInvoke. The list is capped at the newest 500 lines, and with no
        // Application.Current the line is dropped.
        _logSink = line =>
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                LogLines.Add(line);
                while (LogLines.Count > 500) LogLines.RemoveAt(0);
            });
        };
        AppLogger.Subscribe(_logSink);

        HidDevicesView = CollectionViewSource.GetDefaultView(HidDevices);
        // The filter runs again only when the view is refreshed, which OnHidShowRgbOnlyChanged
        // does.
        HidDevicesView.Filter = item =>
        {
            // Generic HID devices are hidden while the RGB-only toggle is on.
            if (item is not HidDeviceInfo info) return false;
            return !HidShowRgbOnly || info.Status != HidDeviceStatus.Generic;
        };

        // The LED panel and the dashboard get separate ListCollectionView instances over the same
        // collection, so each keeps its own filter.
        var ledView = new ListCollectionView(LedDevices);
        ledView.Filter = DeviceFilterPredicate;
        LedDevicesView = ledView;

        // Dashboard tile shows only what the user can actually drive.
        var dashboardView = new ListCollectionView(LedDevices);
        dashboardView.Filter = item => item is LedDeviceViewModel { IsSupported: true };
        DashboardLedDevices = dashboardView;

        // The HID scan errors are caught inside RescanHidDevices. The OpenRGB probe is not
        // awaited, and its exceptions are caught inside CheckOpenRgbStatusAsync.
        RescanHidDevices();
        _ = CheckOpenRgbStatusAsync();
        AppLogger.Info("MainViewModel ready. Log file: " + AppLogger.LogFilePath);
    }

    /// <summary>Resolve an <see cref="ILedProvider"/> for a device — thin wrapper
    /// around <see cref="LedProviderRouter.Resolve"/>.</summary>
    private ILedProvider ResolveProvider(Core.Capability.LedDevice device) =>
        _providerRouter.Resolve(device);

    /// <summary>Look up the provider that owns this device id. Used by
    /// <see cref="EffectRunner"/>'s factory.</summary>
    private ILedProvider? ResolveProviderById(string providerId) =>
        _providerRouter.ResolveById(providerId);

    /// <summary>Tears down the effect runner, timers and the log and LED-list
    /// subscriptions. Idempotent.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        LedController.DevicesChanged -= OnLedDevicesChanged;
        _effectRunner.StatusChanged -= OnEffectStatusChanged;
        // An injected runner is left running for its owner. Only the subscriptions made by this
        // view model are removed.
        if (_ownsEffectRunner)
        {
            try { _effectRunner.Dispose(); } catch { /* best-effort */ }
        }
        // Each teardown step swallows its own exception, so one failing step cannot keep the log
        // sink and the favourites handler attached.
        try { Network.Dispose(); } catch { /* best-effort */ }
        try { _fanPollTimer.Stop(); } catch { /* best-effort */ }
        try { _effectParamDebounce?.Stop(); } catch { /* best-effort */ }
        // Release the static AppLogger subscriber list; a future MainViewModel
        // constructor call would otherwise keep stacking sinks.
        if (_logSink != null)
        {
            AppLogger.Unsubscribe(_logSink);
            _logSink = null;
        }
        // Detached last so the removal of favourites during teardown cannot trigger a save.
        FavoriteColors.CollectionChanged -= OnFavoritesChanged;
    }

    public HomeAssistantViewModel HomeAssistant { get; }

    public NetworkViewModel Network { get; }

    /// <summary>"Über App" + Update-Channel ViewModel.</summary>
    public AboutUpdateViewModel About { get; }

    // === Dashboard aggregations ===
    /// <summary>Live view over <see cref="LedDevices"/> that hides the
    /// unsupported rows. Dashboard tile count surfaces the same
    /// number the operator can actually drive.</summary>
    public ICollectionView DashboardLedDevices { get; }

    /// <summary>Convenience binding for the dashboard tile.</summary>
    public int SupportedLedDeviceCount => LedDevices.Count(d => d.IsSupported);

    /// <summary>True when the current process is NOT elevated. Drives the
    /// "Als Admin neu starten" banner.</summary>
    public bool NeedsAdminForFullFanAccess => !IsRunningAsAdmin;

    /// <summary>
    /// Changing this pushes the value to the fan controller and can start the poll timer, unless
    /// the constructor is seeding it.
    /// </summary>
    [ObservableProperty]
    private bool _fanControllerEnabled;

    /// <summary>
    /// Forwarded to the fan controller's tick interval on change. ApplyFanPreset also sets it from
    /// a preset.
    /// </summary>
    [ObservableProperty]
    private int _fanTickIntervalMs = 1000;

    [ObservableProperty] private string _statusMessage = "Bereit. Klick 'OpenRGB starten' oder 'Hardware erkennen'.";
    /// <summary>
    /// SelectedColor and ColorHex update each other. Each hook compares before assigning, which
    /// stops the round trip after one pass.
    /// </summary>
    [ObservableProperty] private Color _selectedColor = Colors.Red;
    [ObservableProperty] private string _colorHex = "#FF0000";
    /// <summary>
    /// When true, every SelectedColor change is queued straight to the devices through
    /// QueueLiveApply.
    /// </summary>
    [ObservableProperty] private bool _liveApply = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _temperatureSensorCount;
    [ObservableProperty] private int _totalSensorCount;
    /// <summary>
    /// Null means "all devices" for the colour, effect and slider commands. Its change hook keeps
    /// IsSelected on the rows in step.
    /// </summary>
    [ObservableProperty] private LedDeviceViewModel? _selectedDevice;
    [ObservableProperty] private double _effectSpeed = 1.0;     // 0.1..5.0
    [ObservableProperty] private double _effectBrightness = 1.0; // 0..1.0
    /// <summary>Device list filter — one of "Alle", "Aktiv", "Nicht unterstützt",
    /// "OpenRGB", "Aura Direct". Driven by the combo above the LED device panel.</summary>
    [ObservableProperty] private string _selectedDeviceFilter = "Alle";

    /// <summary>
    /// Mirrors _sensorHistory.Enabled and, outside constructor seeding, is saved to settings on
    /// change.
    /// </summary>
    [ObservableProperty] private bool _sensorLoggingEnabled = true;

    /// <summary>
    /// Only DarkPro, Glass and Gaming get through ApplyTheme. A change applies the theme and
    /// persists it.
    /// </summary>
    [ObservableProperty] private string _activeTheme = "DarkPro";

    /// <summary>
    /// Only Sidebar and TopTabs get through ApplyNavigationStyle. A change is only persisted here.
    /// </summary>
    [ObservableProperty] private string _navigationStyle = "Sidebar";

    // Active navigation route, kept as a string so XAML binding stays simple.
    // Default = dashboard.
    [ObservableProperty] private string _currentView = "dashboard";

    /// <summary>
    /// The temperature and peak values below are written only by UpdateDashboardTiles. Each stays 0
    /// until its group first reports a reading, which is what ReadEffectTempC uses to detect "no
    /// reading yet".
    /// </summary>
    [ObservableProperty] private double _cpuTemp;
    [ObservableProperty] private double _cpuPeak;
    [ObservableProperty] private double _gpuTemp;
    [ObservableProperty] private double _gpuPeak;
    [ObservableProperty] private double _mbTemp;
    [ObservableProperty] private double _mbPeak;
    [ObservableProperty] private double _memTemp;
    [ObservableProperty] private double _memPeak;
    [ObservableProperty] private double _ssdTemp;
    [ObservableProperty] private double _ssdPeak;

    /// <summary>Per-CCD / X3D package / per-core topology snapshot, bound to
    /// the dashboard CPU guidance panel and the About topology dump.</summary>
    public CpuViewModel Cpu { get; } = new();
    /// <summary>
    /// Counts how often CPU initialisation found no CPU sensor name. It is compared against
    /// CpuNameWaitTicks.
    /// </summary>
    private int _cpuInitAttempts;
    /// <summary>
    /// Once true, EnsureCpuMonitorInitialized returns immediately on every call.
    /// </summary>
    private bool _cpuInitialized;
    private const int CpuNameWaitTicks = 5; // ~5 s: LHM registers the CPU by then

    /// <summary>
    /// Holds 60 samples. At one append per one-second poll tick that is about the last minute of
    /// readings.
    /// </summary>
    public RollingBuffer CpuTempHistory { get; } = new(60);
    public RollingBuffer GpuTempHistory { get; } = new(60);
    public RollingBuffer MbTempHistory { get; } = new(60);
    public RollingBuffer MemTempHistory { get; } = new(60);
    public RollingBuffer SsdTempHistory { get; } = new(60);

    private void UpdateDashboardTiles()
    {
        // Without sensors, every tile keeps its previous value. Within a group, a picked sensor
        // with no current value also leaves the tile and its history untouched.
        if (Sensors.Count == 0) return;
        var cpuSensor = PickCpuSensor();
        if (cpuSensor?.CurrentValue is { } ct)
        {
            CpuTemp = ct;
            if (cpuSensor.PeakValue is { } cp) CpuPeak = cp;
            CpuTempHistory.Append(ct);
        }
        var gpuSensor = PickGpuSensor();
        if (gpuSensor?.CurrentValue is { } gt)
        {
            GpuTemp = gt;
            if (gpuSensor.PeakValue is { } gp) GpuPeak = gp;
            GpuTempHistory.Append(gt);
        }
        var mbSensor = PickMainboardSensor();
        if (mbSensor?.CurrentValue is { } mt)
        {
            MbTemp = mt;
            if (mbSensor.PeakValue is { } mp) MbPeak = mp;
            MbTempHistory.Append(mt);
        }
        var memSensor = PickMemorySensor();
        if (memSensor?.CurrentValue is { } memt)
        {
            MemTemp = memt;
            if (memSensor.PeakValue is { } memp) MemPeak = memp;
            MemTempHistory.Append(memt);
        }
        var ssdSensor = PickStorageSensor();
        if (ssdSensor?.CurrentValue is { } st)
        {
            SsdTemp = st;
            if (ssdSensor.PeakValue is { } sp) SsdPeak = sp;
            SsdTempHistory.Append(st);
        }
    }

    /// <summary>
    /// Tctl returns at once. Every other CPU temperature, including Tdie and Package, only fills
    /// best when it is still empty, so the first CPU temperature in list order wins otherwise. For
    /// example, [Core 1, Package, Tctl] gives Tctl and [Core 1, Package] gives Core 1.
    /// </summary>
    private SensorViewModel? PickCpuSensor()
    {
        SensorViewModel? best = null;
        foreach (var s in Sensors)
        {
            if (s.Kind != SensorKind.Temperature) continue;
            if (s.Group != "CPU") continue;
            var name = s.Name;
            if (name.Contains("Tctl", StringComparison.OrdinalIgnoreCase)) return s;
            if (name.Contains("Tdie", StringComparison.OrdinalIgnoreCase))
            {
                best ??= s;
                continue;
            }
            if (name.Contains("Package", StringComparison.OrdinalIgnoreCase))
            {
                best ??= s;
                continue;
            }
            best ??= s;
        }
        return best;
    }

    /// <summary>
    /// Only a Hot Spot name returns early. With [GPU Memory, GPU Core] the result is GPU Memory,
    /// because GPU Core only fills best when it is still empty.
    /// </summary>
    private SensorViewModel? PickGpuSensor()
    {
        // Hot Spot wins; otherwise the first GPU temperature.
        SensorViewModel? best = null;
        foreach (var s in Sensors)
        {
            if (s.Kind != SensorKind.Temperature) continue;
            if (s.Group != "GPU") continue;
            var name = s.Name;
            if (name.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase)) return s;
            if (name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase))
            {
                best ??= s;
                continue;
            }
            best ??= s;
        }
        return best;
    }

    /// <summary>
    /// Returns the first temperature whose group name starts with Mainboard, ignoring case, or null
    /// when there is none.
    /// </summary>
    private SensorViewModel? PickMainboardSensor()
    {
        foreach (var s in Sensors)
        {
            if (s.Kind != SensorKind.Temperature) continue;
            if (s.Group.StartsWith("Mainboard", StringComparison.OrdinalIgnoreCase))
                return s;
        }
        return null;
    }

    /// <summary>
    /// The group must equal Speicher or Memory exactly, apart from case. The first such temperature
    /// is returned.
    /// </summary>
    private SensorViewModel? PickMemorySensor()
    {
        foreach (var s in Sensors)
        {
            if (s.Kind != SensorKind.Temperature) continue;
            if (s.Group.Equals("Speicher", StringComparison.OrdinalIgnoreCase) ||
                s.Group.Equals("Memory", StringComparison.OrdinalIgnoreCase))
                return s;
        }
        return null;
    }

    /// <summary>
    /// Storage groups are matched by prefix. The first Composite reading in any storage group wins;
    /// otherwise the first storage temperature is used.
    /// </summary>
    private SensorViewModel? PickStorageSensor()
    {
        SensorViewModel? best = null;
        foreach (var s in Sensors)
        {
            if (s.Kind != SensorKind.Temperature) continue;
            if (!s.Group.StartsWith("Speichermedien", StringComparison.OrdinalIgnoreCase) &&
                !s.Group.StartsWith("Storage", StringComparison.OrdinalIgnoreCase)) continue;
            if (s.Name.Contains("Composite", StringComparison.OrdinalIgnoreCase)) return s;
            best ??= s;
        }
        return best;
    }

    public ObservableCollection<LedDeviceViewModel> LedDevices { get; } = new();
    public ObservableCollection<FanChannelViewModel> Fans { get; } = new();
    /// <summary>
    /// The fan temperature-source dropdown. RebuildSensors puts the adaptive entry first, followed
    /// by the virtual entries and then each detected temperature sensor.
    /// </summary>
    public ObservableCollection<TempSensorOption> TempSensors { get; } = new();
    /// <summary>
    /// Holds only temperature sensors, even though TotalSensorCount counts every sensor in the
    /// matrix.
    /// </summary>
    public ObservableCollection<SensorViewModel> Sensors { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();
    // Persisted to the settings' FavoriteColors.
    public ObservableCollection<string> FavoriteColors { get; } = new();

    // Named fan profiles, built-in preset first.
    public ObservableCollection<string> FanPresetNames { get; } = new();

    /// <summary>
    /// Evaluated once when the view model is built. A restart through RestartAsAdminAsync is needed
    /// to change it.
    /// </summary>
    public bool IsRunningAsAdmin { get; } = AdminHelper.IsRunningAsAdmin();
    public ObservableCollection<HidDeviceInfo> HidDevices { get; } = new();
    public ICollectionView HidDevicesView { get; }

    [RelayCommand]
    private void RescanHidDevices()
    {
        try
        {
            // The scan runs before Clear, so a failing scan leaves the previous list in place.
            var hid = HidScannerService.Scan();
            HidDevices.Clear();
            foreach (var info in hid) HidDevices.Add(info);
            AppLogger.Info($"HID rescan: {hid.Count} device(s) — {hid.Count(d => d.Status == HidDeviceStatus.Managed)} managed, {hid.Count(d => d.Status == HidDeviceStatus.KnownUnsupported)} known-unsupported, {hid.Count(d => d.Status == HidDeviceStatus.Generic)} generic.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("HID rescan failed", ex);
        }
    }

    [ObservableProperty] private bool _hidShowRgbOnly = true;

    /// <summary>
    /// The null-conditional covers a change raised before the view exists in the constructor.
    /// </summary>
    partial void OnHidShowRgbOnlyChanged(bool value) => HidDevicesView?.Refresh();

    [ObservableProperty] private bool _openRgbServerOnline;
    [ObservableProperty] private string _openRgbStatusText = "Status unbekannt — Button 'OpenRGB prüfen' klicken.";

    [ObservableProperty] private string _lastDiscoverReport = "Noch nicht erkannt.";

    public ObservableCollection<LhmHardwareInfo> LhmHardwareSnapshot { get; } = new();

    [RelayCommand]
    private async Task CheckOpenRgbStatusAsync()
    {
        try
        {
            // A 250 ms connect timeout keeps the constructor's and the poll loop's probe short.
            // Cancellation shows the timeout text, and any other failure, such as a refused
            // connection, shows its message.
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
            await tcp.ConnectAsync(OpenRgbBootstrap.Host, OpenRgbBootstrap.Port, cts.Token).ConfigureAwait(true);
            // A connect that returns without throwing normally leaves Connected true. The offline
            // text here covers the case where it does not.
            OpenRgbServerOnline = tcp.Connected;
            OpenRgbStatusText = tcp.Connected
                ? $"Online · TCP 6742 erreichbar · {DateTime.Now:HH:mm:ss}"
                : "Offline · TCP 6742 lehnt Verbindung ab.";
        }
        catch (OperationCanceledException)
        {
            OpenRgbServerOnline = false;
            OpenRgbStatusText = $"Offline · Timeout nach 250 ms · {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            OpenRgbServerOnline = false;
            OpenRgbStatusText = $"Offline · {ex.Message} · {DateTime.Now:HH:mm:ss}";
        }
    }
    /// <summary>
    /// Mirrors the LHM host's reopen count after each forced reopen and diagnostics refresh, for
    /// display.
    /// </summary>
    [ObservableProperty] private int _lhmReopenCount;

    public ICollectionView LedDevicesView { get; }

    // === Renaming (inline edit, persisted by StableKey) ======================

    /// <summary>Puts the row into edit mode with the current display name.</summary>
    [RelayCommand]
    private void StartRenameDevice(LedDeviceViewModel vm)
    {
        // The buffer starts from the current display name, so the user edits what they see.
        if (vm == null) return;
        vm.EditNameBuffer = vm.DisplayName;
        vm.IsEditingName = true;
    }

    [RelayCommand]
    private void CommitRenameDevice(LedDeviceViewModel vm)
    {
        if (vm == null) return;
        vm.IsEditingName = false;

        // The typed name is trimmed first, so "  Desk  " is stored as "Desk" under the row's
        // StableKey. An empty buffer, or one equal to the device's own name, resets the custom
        // name instead.
        var trimmed = vm.EditNameBuffer?.Trim();
        // A copy of the stored names is edited so the current settings record is not changed
        // before the new one is saved.
        var dict = new Dictionary<string, string>(_settings.LedDeviceNames, StringComparer.Ordinal);

        if (string.IsNullOrEmpty(trimmed) || string.Equals(trimmed, vm.Name, StringComparison.Ordinal))
        {
            // Nothing is saved when there is neither a custom name on the row nor a stored entry
            // to remove.
            if (vm.CustomName == null && !dict.ContainsKey(vm.StableKey)) return;
            dict.Remove(vm.StableKey);
            vm.CustomName = null;
            StatusMessage = $"Name zurückgesetzt: '{vm.Name}'.";
        }
        else
        {
            dict[vm.StableKey] = trimmed;
            vm.CustomName = trimmed;
            StatusMessage = $"Umbenannt: '{vm.Name}' → '{trimmed}'.";
        }

        _settings = _settings with { LedDeviceNames = dict };
        _settingsStore.Save(_settings);
        AppLogger.Info($"LED device rename: key='{vm.StableKey}' name='{vm.CustomName ?? "<reset>"}'");
    }

    [RelayCommand]
    private void CancelRenameDevice(LedDeviceViewModel vm)
    {
        if (vm == null) return;
        vm.IsEditingName = false;
    }

    private bool DeviceFilterPredicate(object item)
    {
        if (item is not LedDeviceViewModel vm) return false;
        // Unsupported rows appear only under "Nicht unterstützt". Any filter string not listed
        // here behaves like "Alle" and shows every supported row.
        return SelectedDeviceFilter switch
        {
            "Nicht unterstützt" => !vm.IsSupported,
            "OpenRGB" => vm.IsSupported && vm.ProviderId == "openrgb",
            "Aura Direct" => vm.IsSupported && vm.ProviderId == "asus-aura-direct",
            "Aktiv" => vm.IsSupported && vm.LedCount > 0,
            _ => vm.IsSupported,
        };
    }

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        // _disposed is checked before starting and again after the detection await, so a view
        // model closed mid-detection does not rebuild its lists.
        if (_disposed) return;
        IsBusy = true;
        StatusMessage = "Erkenne Hardware...";
        AppLogger.Info(">>> Discover started");
        try
        {
            ResetLedSelection();
            // The whole retry pipeline runs through the LED controller's
            // discovery path.
            var (matrix, retryReason) = (await LedController.DiscoverAsync(
                RunDetectionWithRetriesAsync,
                result => result.Matrix.Leds).ConfigureAwait(true));
            if (_disposed) return;

            // Fans are rebuilt before sensors because RebuildSensors refreshes the virtual
            // dropdown entries and restores the fan rows' sensor bindings.
            RebuildLedDevices(matrix);
            RebuildFans(matrix);
            RebuildSensors(matrix);

            // Start the live-poll timer once we know we have anything worth
            // polling (fan-control profiles or sensor reads). Keeps the app
            // idle until the user hits Discover.
            if ((_fanController != null || _sensorProvider != null) && !_fanPollTimer.IsEnabled)
                _fanPollTimer.Start();
            // Totals count every LED row, including unsupported ones. TotalSensorCount and
            // TemperatureSensorCount come from RebuildSensors.
            var totalLeds = LedDevices.Sum(d => d.LedCount);
            var writableFans = Fans.Count(f => f.IsWritable);
            StatusMessage = $"Erkannt: {LedDevices.Count} LED-Devices ({totalLeds} LEDs), {Fans.Count} Fans ({writableFans} steuerbar), {TotalSensorCount} Sensoren ({TemperatureSensorCount} Temp).";

            RefreshLhmDiagnostics(retryReason);
            AppLogger.Info("<<< Discover done: " + StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = "Fehler bei Discovery: " + ex.Message;
            LastDiscoverReport = "Fehler: " + ex.Message;
            AppLogger.Error("Discover failed", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Runs detection and, if LHM comes back empty/ghosted, force-
    /// reopens the host and retries once. Returns the winning matrix plus a
    /// reason string (non-null only when the first pass looked suspicious),
    /// for the diagnostics report.</summary>
    private async Task<(CapabilityMatrix Matrix, string? RetryReason)> RunDetectionWithRetriesAsync()
    {
        // At most two extra detection passes follow: one after an LHM reopen and one after an
        // OpenRGB restart. A failing retry keeps the matrix from before it.
        var matrix = await _detector.RunAsync().ConfigureAwait(true);

        var retryReason = DetectSuspiciousDiscoveryResult(matrix);
        // Without a sensor provider there is no host to reopen, so a suspicious result is reported
        // but not retried.
        if (retryReason != null && _sensorProvider != null)
        {
            AppLogger.Warn($"Discover suspicious ({retryReason}) — force-reopening LHM and retrying once.");
            try
            {
                _sensorProvider.Host.ForceReopen();
                // Captured right after the reopen so the diagnostics show the new count even if
                // the retry fails.
                LhmReopenCount = _sensorProvider.Host.ReopenCount;
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                matrix = await _detector.RunAsync().ConfigureAwait(true);
                AppLogger.Info($"Discover retry: leds={matrix.Leds.Count} fans={matrix.Fans.Count} sensors={matrix.Sensors.Count}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("LHM force-reopen failed; using first-pass result.", ex);
            }
        }

        // Cold boot: the OpenRGB server can answer but list no devices.
        // Restart it once and retry, or results would stick until the next Discover.
        if (matrix.Leds.Count(l => l.ProviderId == "openrgb") == 0
            && OpenRgbBootstrap.IsServerResponding(250))
        {
            AppLogger.Warn("Discover: OpenRGB reachable but 0 devices — restarting server (cold-boot SMBus race) and retrying once.");
            StatusMessage = "OpenRGB hat keine Geräte gefunden — Server-Neustart…";
            try
            {
                // The sequence is: kill, wait 1 s, let EnsureOpenRgbAvailableAsync spawn and poll
                // the server for up to 10 s, wait 2 s, then reconnect the provider before the
                // detector runs again.
                OpenRgbBootstrap.KillRunningServers();
                await Task.Delay(TimeSpan.FromSeconds(1));
                await EnsureOpenRgbAvailableAsync().ConfigureAwait(true);
                await Task.Delay(TimeSpan.FromSeconds(2));
                _ledProvider.Reconnect();
                matrix = await _detector.RunAsync().ConfigureAwait(true);
                AppLogger.Info($"Discover OpenRGB-restart retry: openrgb-leds={matrix.Leds.Count(l => l.ProviderId == "openrgb")}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenRGB restart retry failed; using first-pass result.", ex);
            }
        }

        // The reason reflects the first pass even when a retry came back clean, so the diagnostics
        // can show why a retry happened.
        return (matrix, retryReason);
    }

    private void OnEffectStatusChanged(object? sender, string message)
    {
        // The effect controller reports from its own loop; the status line belongs to the UI.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (!_disposed) StatusMessage = message;
        });
    }

    private void OnLedDevicesChanged()
    {
        // During application shutdown there may be no dispatcher, and the change is ignored then.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        _ = dispatcher.InvokeAsync(() =>
        {
            if (_disposed) return;
            // Hotplug or OpenRGB reboot — reset selection so a pending colour
            // change can't paint the wrong layout, and refresh the LED list
            // with the latest detector snapshot.
            ResetLedSelection();
            var latest = _detector.Latest;
            // With no detector snapshot yet, the list is left empty after the reset instead of
            // being rebuilt.
            if (latest != null) RebuildLedDevices(latest);
        });
    }

    private void RebuildLedDevices(CapabilityMatrix matrix)
    {
        // Resetting first drops the selection and any pending colour aimed at the old row objects
        // before they are discarded.
        ResetLedSelection();
        LedDevices.Clear();
        AppLogger.Info($"LED devices found: {matrix.Leds.Count}");
        foreach (var device in matrix.Leds)
        {
            var vm = new LedDeviceViewModel(device);
            if (device.ProviderId == "openrgb")
            {
                try
                {
                    foreach (var name in _ledProvider.GetModeNames(device))
                        vm.AvailableModes.Add(name);
                    // The default mode is Direct if offered, else Static, else the first mode
                    // listed. A failure while loading modes leaves the list empty but still adds
                    // the row.
                    if (vm.AvailableModes.Count > 0)
                        vm.ModeName = vm.AvailableModes.Contains("Direct") ? "Direct"
                                    : vm.AvailableModes.Contains("Static") ? "Static"
                                    : vm.AvailableModes[0];
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Could not load modes for '{device.Name}': {ex.Message}");
                }
            }

            // Custom names are restored by StableKey, the same key that CommitRenameDevice writes.
            if (_settings.LedDeviceNames.TryGetValue(vm.StableKey, out var customName))
                vm.CustomName = customName;

            LedDevices.Add(vm);
            AppLogger.Info($"  LED #{device.Id} '{device.Name}' vendor='{device.Vendor}' ledCount={device.LedCount} provider={device.ProviderId} modes={vm.AvailableModes.Count}");
        }
        // Raised by hand because this count is computed from LedDevices and does not track the
        // collection.
        OnPropertyChanged(nameof(SupportedLedDeviceCount));
    }

    private void RebuildFans(CapabilityMatrix matrix)
    {
        Fans.Clear();
        AppLogger.Info($"Fan channels found: {matrix.Fans.Count}");
        foreach (var fan in matrix.Fans)
        {
            var vm = new FanChannelViewModel(fan)
            {
                CurrentRpm = fan.CurrentRpm,
            };
            if (_fanController != null)
            {
                // Every stored profile field is copied onto the row so the fan page reflects the
                // controller's current state. Without a controller, rows keep their defaults.
                var profile = _fanController.GetProfile(fan.Id);
                vm.Mode = profile.Mode;
                vm.TempSensorId = profile.TempSensorId;
                vm.ManualPercent = profile.ManualPercent;
                vm.TargetTempC = profile.TargetTempC;
                vm.Calibration = profile.Calibration;
                vm.UseRpmCurve = profile.UseRpmCurve;
                vm.CustomLabel = profile.CustomLabel;
                vm.LoadCurvePoints(profile.Curve);
                vm.LoadTuning(profile.EffectiveTuning);
                // The stored mode picks the pill; which curve pill made an Auto profile is not
                // stored, so none is shown for it.
                vm.ActiveProfile = profile.Mode switch
                {
                    FanMode.TargetTemp => "Ziel",
                    FanMode.Manual => "Manual",
                    FanMode.Off => "Off",
                    FanMode.BiosDefault => "Bios",
                    _ => string.Empty,
                };
            }
            Fans.Add(vm);
            AppLogger.Info($"  Fan '{fan.Name}' id={fan.Id} writable={fan.IsWritable} rpm={fan.CurrentRpm}");
        }
    }

    private void RebuildSensors(CapabilityMatrix matrix)
    {
        // Both lists are cleared together. Fan rows that reference a sensor id keep it, and
        // RefreshVirtualTempSensorOptions restores their bindings afterwards.
        TempSensors.Clear();
        Sensors.Clear();
        // Adaptive (hottest-component) sits atop the dropdown so the
        // operator discovers it without hunting; controller resolves at
        // tick time against the live sensor panel.
        TempSensors.Add(new TempSensorOption(
            "synthetic:adaptive-max",
            "🛡 Adaptive — heißeste Komponente (CPU/GPU/MB)",
            null));
        foreach (var sensor in matrix.Sensors)
        {
            if (sensor.Kind != SensorKind.Temperature) continue;
            TempSensors.Add(new TempSensorOption(sensor.Id, sensor.Name, sensor.CurrentValue));
            var sensorVm = new SensorViewModel(sensor);
            // Thresholds are restored by sensor Id. PersistSettings writes them under the same
            // key.
            if (_settings.SensorThresholds.TryGetValue(sensor.Id, out var savedThreshold))
                sensorVm.Threshold = savedThreshold;
            Sensors.Add(sensorVm);
        }
        RefreshVirtualTempSensorOptions();
        TotalSensorCount = matrix.Sensors.Count;
        TemperatureSensorCount = matrix.Sensors.Count(s => s.Kind == SensorKind.Temperature);
        AppLogger.Info($"Sensors: total={TotalSensorCount} temp={TemperatureSensorCount}");
    }

    /// <summary>Surfaces the two LHM pathologies we know about — empty hardware
    /// list and a listed Motherboard chip with zero sensors (Ryzen+AMD race)
    /// — so the diagnostics panel can explain why the report is thin.</summary>
    private string? DetectSuspiciousDiscoveryResult(CapabilityMatrix matrix)
    {
        // The checks run in order and the first hit wins: an empty hardware list, then a
        // motherboard or SuperIO chip with no temperatures and no sensors at all, then an empty
        // matrix despite listed hardware.
        if (_sensorProvider == null) return null;
        var hw = _sensorProvider.Host.SnapshotHardwareInfo();
        if (hw.Count == 0) return "LHM Hardware-Liste leer";
        var mb = hw.FirstOrDefault(h =>
            string.Equals(h.HardwareType, "Motherboard", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(h.HardwareType, "SuperIO", StringComparison.OrdinalIgnoreCase));
        if (mb != null && mb.TemperatureCount == 0 && mb.SensorTotal == 0)
            return $"Mainboard-Chip '{mb.Name}' ohne Sensoren";
        if (matrix.Sensors.Count == 0 && hw.Count > 0) return "Matrix-Sensoren leer trotz LHM-Hardware";
        return null;
    }

    private void RefreshLhmDiagnostics(string? retryReason)
    {
        // The snapshot is cleared up front, so without LHM the diagnostics list is empty and only
        // a short summary is shown.
        LhmHardwareSnapshot.Clear();
        if (_sensorProvider == null)
        {
            LastDiscoverReport = $"LHM nicht aktiv. Erkannt: {LedDevices.Count} LEDs, {Fans.Count} Fans, {Sensors.Count} Sensoren.";
            return;
        }

        var hw = _sensorProvider.Host.SnapshotHardwareInfo();
        foreach (var h in hw) LhmHardwareSnapshot.Add(h);
        LhmReopenCount = _sensorProvider.Host.ReopenCount;

        var tempSum = hw.Sum(h => h.TemperatureCount);
        var fanSum = hw.Sum(h => h.FanCount);
        var totalSum = hw.Sum(h => h.SensorTotal);
        var retryNote = retryReason == null ? string.Empty : $" · Retry-Grund: {retryReason}";
        var adminNote = IsRunningAsAdmin ? string.Empty : " · ⚠ Non-Admin: viele Sensoren nicht sichtbar";

        // The headline mainboard-lock symptom: hardware listed, but 0 sensors
        // read. The user needs to know.
        var mb = hw.FirstOrDefault(h =>
            string.Equals(h.HardwareType, "Motherboard", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(h.HardwareType, "SuperIO", StringComparison.OrdinalIgnoreCase));
        // Only SensorTotal is checked here. Any motherboard or SuperIO chip with zero sensors adds
        // the warning to the report.
        var mbLockNote = mb is { SensorTotal: 0 }
            ? " · ⚠ Mainboard-Sensoren blockiert — Armoury Crate / AI Suite / andere Monitoring-Tools schließen, dann neu erkennen"
            : string.Empty;

        LastDiscoverReport =
            $"LHM: {hw.Count} Chip(s), {tempSum} Temp, {fanSum} Fan, {totalSum} gesamt · " +
            $"Reopens: {LhmReopenCount}{retryNote}{adminNote}{mbLockNote}";
    }

    [RelayCommand]
    private async Task ReinitLhmAsync()
    {
        if (_sensorProvider == null)
        {
            StatusMessage = "LHM ist nicht aktiv — nichts zum Neuinitialisieren.";
            return;
        }
        try
        {
            StatusMessage = "LHM wird neu initialisiert...";
            AppLogger.Info("User triggered ForceReopen on LHM.");
            // After the reopen and a 300 ms pause, a full Discover runs. That Discover can reopen
            // LHM once more if its first pass also looks suspicious.
            _sensorProvider.Host.ForceReopen();
            LhmReopenCount = _sensorProvider.Host.ReopenCount;
            // Give LHM ~300 ms to come back up before we re-read the tree.
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            if (_disposed) return;
            await DiscoverAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "LHM-Reinit fehlgeschlagen: " + ex.Message;
            AppLogger.Error("ReinitLhm failed", ex);
        }
    }

    [RelayCommand]
    private async Task ExportCompatibilityReportAsync()
    {
        try
        {
            StatusMessage = "Erstelle Kompatibilitäts-Report…";
            ResetLedSelection();
            // Fresh detection pass for the report.
            var matrix = (await LedController.DiscoverAsync(
                () => _detector.RunAsync(),
                m => m.Leds).ConfigureAwait(true));
            if (_disposed) return;
            // Also fold the LED results into the visible grids so the user
            // sees the same picture that went into the report.
            RebuildLedDevices(matrix);

            var hid = HidScannerService.Scan();
            var lhm = _sensorProvider?.Host.SnapshotHardwareInfo() ?? Array.Empty<LhmHardwareInfo>();
            var reopen = _sensorProvider?.Host.ReopenCount ?? 0;
            // The report is built with UTC time, while Save receives local time.
            var report = Diagnostics.CompatibilityReport.Build(
                matrix,
                hid,
                lhm,
                IsRunningAsAdmin,
                reopen,
                System.DateTimeOffset.UtcNow);
            var path = Diagnostics.CompatibilityReport.Save(report, System.DateTimeOffset.Now);
            StatusMessage = $"Kompatibilitäts-Report gespeichert: {path}";
            AppLogger.Info($"Compatibility report written: {path}");
            Diagnostics.CompatibilityReport.RevealInExplorer(path);
        }
        catch (Exception ex)
        {
            StatusMessage = "Report-Fehler: " + ex.Message;
            AppLogger.Error("Compatibility report failed", ex);
        }
    }

    /// <summary>Dumps the CURRENT Sensors collection to CSV — unlike the
    /// Discover report, this reads live values without re-running detection,
    /// so it's fast and repeatable (e.g. once idle, once under load).</summary>
    [RelayCommand]
    private void ExportSensorCsv()
    {
        if (Sensors.Count == 0)
        {
            StatusMessage = "Keine Sensoren erkannt — erst 'Hardware erkennen' ausführen.";
            return;
        }
        try
        {
            // The de-DE culture gives decimal commas, so 54.3 is written as "54,3" with ';' as the
            // column separator. Null values append nothing, which leaves the field empty.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Gruppe;Sensor;Wert;Einheit;Peak;Schwellwert;Id");
            foreach (var s in Sensors)
            {
                sb.Append(s.Group).Append(';')
                  .Append(s.Name).Append(';')
                  .Append(s.CurrentValue?.ToString("F1", culture)).Append(';')
                  .Append(s.Unit).Append(';')
                  .Append(s.PeakValue?.ToString("F1", culture)).Append(';')
                  .Append(s.Threshold?.ToString("F0", culture)).Append(';')
                  .Append(s.Id).AppendLine();
            }
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LedProjekt", "reports");
            Directory.CreateDirectory(dir);
            // File names carry the time down to the second, so a repeated export a second later
            // writes a new file instead of overwriting the last one.
            var path = System.IO.Path.Combine(dir,
                $"sensoren-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            // UTF-8 BOM + ';' so Excel/LibreOffice open it with German umlauts
            // intact and split into columns without an import dialog.
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
            StatusMessage = $"Sensor-CSV gespeichert: {path}";
            AppLogger.Info($"Sensor CSV written: {path} ({Sensors.Count} rows)");
            Diagnostics.CompatibilityReport.RevealInExplorer(path);
        }
        catch (Exception ex)
        {
            StatusMessage = "CSV-Export fehlgeschlagen: " + ex.Message;
            AppLogger.Error("Sensor CSV export failed", ex);
        }
    }

    [RelayCommand]
    private async Task StartOpenRgbServerAsync()
    {
        await EnsureOpenRgbAvailableAsync();
    }

    public async Task EnsureOpenRgbAvailableAsync()
    {
        // If the first probe already finds the server, nothing is spawned.
        await CheckOpenRgbStatusAsync().ConfigureAwait(true);
        if (OpenRgbServerOnline) return;

        if (!OpenRgbBootstrap.TrySpawnIfMissing())
        {
            StatusMessage = "OpenRGB.exe nicht gefunden in installer/openrgb-portable/. Mainboard/RAM-LEDs sind unsichtbar.";
            return;
        }

        StatusMessage = "OpenRGB-Server wird gestartet…";
        // Polls every 250 ms for up to 10 s, about 40 probes. Once online it waits another 150 ms
        // before returning. A server that answers on the 4th probe logs "~1000ms", which counts
        // only the delays and not the probe time.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var attempts = 0;
        while (DateTime.UtcNow < deadline)
        {
            attempts++;
            await Task.Delay(250).ConfigureAwait(true);
            await CheckOpenRgbStatusAsync().ConfigureAwait(true);
            if (OpenRgbServerOnline)
            {
                await Task.Delay(150).ConfigureAwait(true);
                AppLogger.Info($"OpenRGB up after {attempts} probes (~{attempts * 250}ms).");
                StatusMessage = "OpenRGB-Server bereit. Hardware wird erkannt…";
                return;
            }
        }
        AppLogger.Warn("OpenRGB did not come online within 10s. Devices managed by OpenRGB will be missing until the user starts it manually.");
        StatusMessage = "OpenRGB-Server reagiert nicht. Geräte aus OpenRGB (RAM/Mainboard-Zonen/Tastaturen) fehlen.";
    }

    [RelayCommand]
    private void OpenLogFile()
    {
        AppLogger.Info("User opening log file: " + AppLogger.LogFilePath);
        // A missing log file does nothing beyond the log line written above.
        if (!File.Exists(AppLogger.LogFilePath)) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = AppLogger.LogFilePath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cannot open log: " + ex.Message, ex);
        }
    }

    [RelayCommand]
    private async Task RestartAsAdminAsync()
    {
        await AdminHelper.RestartAsAdminAsync().ConfigureAwait(true);
    }

    // === Fan presets =========================================================

    [ObservableProperty] private string? _selectedFanPreset;

    public bool HasFanPresetSelection => !string.IsNullOrEmpty(SelectedFanPreset);

    /// <summary>
    /// Both computed properties are notified from OnSelectedFanPresetChanged, since they depend
    /// only on SelectedFanPreset.
    /// </summary>
    public bool CanDeleteSelectedFanPreset =>
        HasFanPresetSelection && !string.Equals(SelectedFanPreset, BuiltInTowerPresetName, StringComparison.Ordinal);

    [RelayCommand]
    private void ClearFanPresetSelection()
    {
        SelectedFanPreset = null;
    }

    [ObservableProperty] private string _newFanPresetName = string.Empty;

    private void RefreshFanPresetNames()
    {
        // The previous selection is kept before Clear and set again only if that name is still in
        // the refreshed list.
        var previous = SelectedFanPreset;
        FanPresetNames.Clear();
        FanPresetNames.Add(BuiltInTowerPresetName);
        foreach (var name in _fanPresetStore.ListNames())
            FanPresetNames.Add(name);
        if (previous != null && FanPresetNames.Contains(previous))
            SelectedFanPreset = previous;
    }

    [RelayCommand]
    private void SaveFanPreset()
    {
        // The checks run in order: a name must be given, must not be reserved, and needs a fan
        // controller. The preset stores the controller's current profile set, not the rows on
        // screen.
        var name = NewFanPresetName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusMessage = "Profilname fehlt — links Namen eintippen, dann speichern.";
            return;
        }
        if (name.StartsWith('★') || string.Equals(name, BuiltInTowerPresetName, StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Dieser Name ist für eingebaute Profile reserviert — bitte anderen wählen.";
            return;
        }
        if (_fanController == null)
        {
            StatusMessage = "Lüftersteuerung nicht verfügbar — Profil kann nicht gespeichert werden.";
            return;
        }

        var set = _fanController.Profiles;
        // A false result means the store could not write the preset. The list and the selection
        // stay as they were.
        if (!_fanPresetStore.Save(name, set))
        {
            StatusMessage = $"Profil '{name}' konnte nicht gespeichert werden — Details im Log.";
            return;
        }
        RefreshFanPresetNames();
        SelectedFanPreset = name;
        NewFanPresetName = string.Empty;
        StatusMessage = $"Profil '{name}' gespeichert ({set.Profiles.Count} Lüfter-Konfigurationen).";
        AppLogger.Info($"Fan preset saved: '{name}' ({set.Profiles.Count} profiles)");
    }

    [RelayCommand]
    private void ApplyFanPreset()
    {
        // Each writable fan found in the preset takes over its mode, source, percentages, curve
        // and tuning. Non-GPU fans not in the preset go back to BIOS control, and GPU fans not in
        // the preset are left alone. With four writable fans, two in the preset and one GPU fan,
        // the result is 2 applied and 1 reset.
        var name = SelectedFanPreset;
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Kein Profil ausgewählt.";
            return;
        }
        if (_fanController == null || Fans.Count == 0)
        {
            StatusMessage = "Keine Lüfter erkannt — erst 'Hardware erkennen' ausführen.";
            return;
        }
        if (string.Equals(name, BuiltInTowerPresetName, StringComparison.Ordinal))
        {
            ApplyBuiltInTowerPreset();
            return;
        }

        var set = _fanPresetStore.Load(name);
        // A missing preset usually means its file was removed, so the name list is refreshed to
        // drop it.
        if (set == null)
        {
            StatusMessage = $"Profil '{name}' nicht gefunden — Liste wird aktualisiert.";
            RefreshFanPresetNames();
            return;
        }

        // Setting the property pushes the preset's tick interval to the controller through
        // OnFanTickIntervalMsChanged.
        FanTickIntervalMs = set.TickIntervalMs;
        var applied = 0;
        var reset = 0;
        foreach (var fan in Fans)
        {
            if (!fan.IsWritable) continue;
            if (set.Profiles.TryGetValue(fan.Id, out var profile))
            {
                fan.Mode = profile.Mode;
                fan.TempSensorId = profile.TempSensorId;
                fan.ManualPercent = profile.ManualPercent;
                fan.TargetTempC = profile.TargetTempC;
                fan.UseRpmCurve = profile.UseRpmCurve;
                fan.LoadCurvePoints(profile.Curve);
                fan.LoadTuning(profile.EffectiveTuning);
                // Cleared because a loaded preset matches no single profile pill. ApplyFanProfile
                // then writes the row back to the controller.
                fan.ActiveProfile = string.Empty;
                ApplyFanProfile(fan);
                applied++;
            }
            else if (!IsGpuFan(fan))
            {
                // Fans unknown to the preset go back to BIOS control.
                fan.ApplyProfilePill("Bios");
                ApplyFanProfile(fan);
                reset++;
            }
        }

        var resetNote = reset > 0 ? $", {reset} unbekannte auf BIOS zurückgesetzt" : string.Empty;
        StatusMessage = $"Profil '{name}' geladen: {applied} Lüfter konfiguriert{resetNote}.";
        AppLogger.Info($"Fan preset applied: '{name}' ({applied} applied, {reset} reset to BIOS)");
    }

    [RelayCommand]
    private void DeleteFanPreset()
    {
        var name = SelectedFanPreset;
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Kein Profil ausgewählt.";
            return;
        }
        if (string.Equals(name, BuiltInTowerPresetName, StringComparison.Ordinal))
        {
            StatusMessage = "Eingebaute Profile lassen sich nicht löschen.";
            return;
        }

        // A false result means the preset no longer existed, so the list is refreshed to drop the
        // stale name.
        if (_fanPresetStore.Delete(name))
        {
            SelectedFanPreset = null;
            RefreshFanPresetNames();
            StatusMessage = $"Profil '{name}' gelöscht.";
            AppLogger.Info($"Fan preset deleted: '{name}'");
            return;
        }
        StatusMessage = $"Profil '{name}' existiert nicht mehr.";
        RefreshFanPresetNames();
    }

    private void ApplyBuiltInTowerPreset()
    {
        // Each writable non-GPU fan is classified from its id, name and custom label together,
        // then gets Auto mode with the curve and tuning for that role. Roles other than Pump and
        // Radiator are counted as case fans.
        var pumps = 0;
        var radiators = 0;
        var cases = 0;
        foreach (var fan in Fans)
        {
            if (!fan.IsWritable || IsGpuFan(fan)) continue;
            var role = AioTowerPreset.Classify($"{fan.Id} {fan.Name} {fan.CustomLabel}");
            fan.Mode = FanMode.Auto;
            fan.LoadCurvePoints(AioTowerPreset.CurveFor(role));
            fan.LoadTuning(AioTowerPreset.TuningFor(role));
            // Case fans follow the hottest component; pump and radiator keep
            // their default source.
            fan.TempSensorId = role != AioFanRole.Case
                ? PickDefaultTempSource(fan) ?? fan.TempSensorId
                : "synthetic:adaptive-max";
            fan.ActiveProfile = string.Empty;
            ApplyFanProfile(fan);
            switch (role)
            {
                case AioFanRole.Pump:
                    pumps++;
                    break;
                case AioFanRole.Radiator:
                    radiators++;
                    break;
                default:
                    cases++;
                    break;
            }
        }

        StatusMessage = $"'{BuiltInTowerPresetName}' angewendet: {pumps} Pumpe(n), {radiators} Radiator-, {cases} Case-Lüfter. " +
                        "Tipp: anpassen und rechts unter eigenem Namen speichern.";
        AppLogger.Info($"Built-in tower preset applied: pump={pumps} radiator={radiators} case={cases}");
    }

    [RelayCommand]
    private void OpenSensorHistoryFolder()
    {
        try
        {
            // The folder is created first so opening it works before the first history file
            // exists.
            Directory.CreateDirectory(_sensorHistory.Directory);
            Process.Start(new ProcessStartInfo { FileName = _sensorHistory.Directory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Ordner öffnen fehlgeschlagen: " + ex.Message;
        }
    }

    // === Fan profiles ========================================================

    [RelayCommand]
    private void ApplyFanProfile(FanChannelViewModel vm)
    {
        // Temperature-driven modes with no source get a default bound first. The row is then
        // turned into a FanProfile and handed to the controller, which stores and applies it.
        if (vm == null || _fanController == null) return;

        // Temperature-driven modes need a source; bind a sensible default.
        var needsTemp = vm.Mode is FanMode.Auto or FanMode.TargetTemp;
        if (needsTemp && string.IsNullOrEmpty(vm.TempSensorId))
        {
            var picked = PickDefaultTempSource(vm);
            if (picked != null)
            {
                vm.TempSensorId = picked;
                AppLogger.Info($"Auto-bound temp source for {vm.Id}: {picked}");
            }
        }

        var profile = new FanProfile(
            vm.Id,
            vm.Mode,
            vm.BuildCurve(3.0),
            vm.TempSensorId,
            Math.Clamp(vm.ManualPercent, 0.0, 100.0),
            string.IsNullOrWhiteSpace(vm.CustomLabel) ? null : vm.CustomLabel?.Trim(),
            vm.BuildTuning(),
            Math.Clamp(vm.TargetTempC, 30.0, 100.0),
            null,
            vm.UseRpmCurve);
        _fanController.UpdateProfile(profile);
        StatusMessage = $"Fan '{vm.DisplayName}' → {vm.Mode}";

        // Any non-BIOS profile turns the controller on. The property hook then calls
        // SetControllerEnabled(true) and starts the poll timer.
        if (!FanControllerEnabled && vm.Mode != FanMode.BiosDefault)
        {
            FanControllerEnabled = true;
            StatusMessage = $"Fan '{vm.DisplayName}' → {vm.Mode} · Lüftersteuerung automatisch aktiviert.";
            AppLogger.Info("Fan controller auto-enabled by user profile apply.");
        }
    }

    private string? PickDefaultTempSource(FanChannelViewModel vm)
    {
        // Passes the whole current dropdown, including the adaptive and virtual entries, and
        // whether this is a GPU fan.
        var isGpu = IsGpuFanId(vm.Id);
        return TemperatureSourceSelector.PickForFan(
            TempSensors.Select(t => new TemperatureSourceSelector.TempSensor(t.Id, t.Name)).ToList(),
            isGpu);
    }

    [RelayCommand]
    private void ApplyAllFanProfile(string? profileName)
    {
        // Writable non-GPU fans get the named pill and are pushed one by one. GPU fans are counted
        // as skipped, and read-only fans are ignored without being counted.
        if (string.IsNullOrWhiteSpace(profileName) || _fanController == null || Fans.Count == 0) return;

        var applied = 0;
        var skippedGpu = 0;
        foreach (var fan in Fans)
        {
            if (!fan.IsWritable) continue;
            if (IsGpuFan(fan))
            {
                skippedGpu++;
                continue;
            }
            fan.ApplyProfilePill(profileName);
            ApplyFanProfile(fan);
            applied++;
        }

        var gpuNote = skippedGpu > 0 ? $" ({skippedGpu} GPU-Fan(s) übersprungen)" : string.Empty;
        StatusMessage = $"Profil '{profileName}' auf {applied} Fans angewendet{gpuNote}. Einzelne lassen sich danach überschreiben.";
        AppLogger.Info($"Bulk fan profile: {profileName} -> {applied} fans (gpu skipped: {skippedGpu})");
    }

    /// <summary>
    /// Matches "/gpu-" anywhere in the id, ignoring case. An id like "a/GPU-1/fan0" counts as GPU
    /// and "a/cpu/fan0" does not.
    /// </summary>
    internal static bool IsGpuFanId(string fanId) =>
        fanId.Contains("/gpu-", StringComparison.OrdinalIgnoreCase);

    private static bool IsGpuFan(FanChannelViewModel vm) => IsGpuFanId(vm.Id);

    [RelayCommand]
    private void ApplyAllTempSource(string? sensorId)
    {
        // Like ApplyAllFanProfile, only writable non-GPU fans are touched. ApplyFanProfile
        // persists each fan and can turn the controller on.
        if (string.IsNullOrWhiteSpace(sensorId) || _fanController == null || Fans.Count == 0) return;

        var applied = 0;
        var skippedGpu = 0;
        foreach (var fan in Fans)
        {
            if (!fan.IsWritable) continue;
            if (IsGpuFan(fan))
            {
                skippedGpu++;
                continue;
            }
            fan.TempSensorId = sensorId;
            ApplyFanProfile(fan);
            applied++;
        }

        // The status shows the dropdown name for the sensor and falls back to the raw id when the
        // sensor is not listed.
        var sensorName = TempSensors.FirstOrDefault(t => t.Id == sensorId)?.Name ?? sensorId;
        var gpuNote = skippedGpu > 0 ? $" ({skippedGpu} GPU-Fan(s) übersprungen)" : string.Empty;
        StatusMessage = $"Temp-Quelle '{sensorName}' auf {applied} Lüfter gesetzt{gpuNote}.";
        AppLogger.Info($"Bulk temp source: {sensorId} -> {applied} fans (gpu skipped: {skippedGpu})");
    }

    [RelayCommand]
    private async Task CalibrateFan(FanChannelViewModel vm)
    {
        // IsCalibrating blocks a second calibration of the same fan while one runs.
        if (vm == null || _fanController == null || vm.IsCalibrating) return;

        vm.IsCalibrating = true;
        try
        {
            // Progress<T> posts each report to the context it was created on, here the UI, so the
            // status updates arrive on the dispatcher.
            var progress = new Progress<string>(msg =>
                StatusMessage = $"Kalibrierung '{vm.DisplayName}': {msg}");
            var calibration = await _fanController.CalibrateFanAsync(vm.Id, progress).ConfigureAwait(true);
            vm.Calibration = calibration;
            var tuningNote = ApplyMeasuredTuning(vm, calibration);
            StatusMessage = $"Kalibrierung '{vm.DisplayName}' fertig — Anlauf {calibration.MinStartPercent:F0}%, max {calibration.MaxRpm:F0} rpm{tuningNote}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Kalibrierung '{vm.DisplayName}' fehlgeschlagen: {ex.Message}";
            AppLogger.Error($"Calibration failed for {vm.Id}: {ex.Message}", ex);
        }
        finally
        {
            vm.IsCalibrating = false;
        }
    }

    // Raises the fan's minimum and spin-up kick to the measured start point.
    private string ApplyMeasuredTuning(FanChannelViewModel vm, FanCalibration cal)
    {
        // The fan's minimum and spin-up values are only raised, never lowered. With MinPercent 20
        // and a measured start of 28, MinPercent becomes 28 and SpinUpPercent becomes at least 33,
        // capped at 100. Invalid or zero-start results leave tuning untouched.
        if (!cal.IsValid)
            return " · ⚠ kein Tacho-Signal (Header leer oder Tacho nicht angeschlossen) — Tuning unverändert";
        if (cal.MinStartPercent <= 0)
            return " · läuft auch bei 0% (Pumpe/Floor) — Tuning unverändert";

        vm.MinPercent = Math.Max(vm.MinPercent, cal.MinStartPercent);
        vm.SpinUpPercent = Math.Clamp(Math.Max(vm.SpinUpPercent, cal.MinStartPercent + 5.0), 0.0, 100.0);
        // Pushes the raised values to the controller, which can also turn the controller on.
        ApplyFanProfile(vm);
        return $" · Minimum auf {vm.MinPercent:F0}% gesetzt, Anlauf-Kick {vm.SpinUpPercent:F0}%";
    }

    [RelayCommand]
    private async Task CalibrateAllFans()
    {
        if (_fanController == null) return;

        // Fans that are already calibrating are left out, so this cannot start a second run on
        // them.
        var targets = Fans.Where(f => f.IsWritable && !IsGpuFan(f) && !f.IsCalibrating).ToList();
        if (targets.Count == 0)
        {
            StatusMessage = "Keine steuerbaren Lüfter für den Benchmark gefunden.";
            return;
        }

        StatusMessage = $"Benchmark läuft: {targets.Count} Lüfter parallel (~2 Min). Lüfter stoppen dabei kurz — das ist Absicht.";
        AppLogger.Info($"Fan benchmark started: {targets.Count} fans in parallel");

        var done = 0;
        var failed = 0;
        // All calibrations run at once. Each lambda starts on the calling context and resumes
        // there with ConfigureAwait(true), so the counters and status writes happen on that
        // context.
        await Task.WhenAll(targets.Select(async vm =>
        {
            vm.IsCalibrating = true;
            try
            {
                var calibration = await _fanController.CalibrateFanAsync(vm.Id, null).ConfigureAwait(true);
                vm.Calibration = calibration;
                ApplyMeasuredTuning(vm, calibration);
                done++;
                // A result without a tachometer signal still counts as done; only thrown
                // exceptions count as failed.
                var result = calibration.IsValid
                    ? $"Anlauf {calibration.MinStartPercent:F0}%, max {calibration.MaxRpm:F0} rpm"
                    : "kein Tacho-Signal (Header leer / Tacho fehlt)";
                StatusMessage = $"Benchmark: {done}/{targets.Count} fertig — '{vm.DisplayName}': {result}.";
            }
            catch (Exception ex)
            {
                failed++;
                AppLogger.Error($"Benchmark failed for {vm.Id}: {ex.Message}", ex);
            }
            finally
            {
                vm.IsCalibrating = false;
            }
        }).ToList()).ConfigureAwait(true);

        var failNote = failed > 0 ? $", {failed} fehlgeschlagen (siehe Log)" : string.Empty;
        StatusMessage = $"Benchmark fertig: {done}/{targets.Count} Lüfter vermessen{failNote} — alles automatisch gespeichert. " +
                        "Optional: oben als benanntes Profil sichern, um den Stand einzufrieren.";
        AppLogger.Info($"Fan benchmark done: {done} ok, {failed} failed");
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task TestFan(FanChannelViewModel vm)
    {
        // Each click toggles the test: a testing fan is stopped, otherwise it runs at 100%.
        // Concurrent executions let a second click reach the stop branch while the first call is
        // still pending.
        if (vm == null || _fanController == null) return;
        try
        {
            if (vm.IsTesting)
            {
                await _fanController.StopFanTestAsync(vm.Id).ConfigureAwait(true);
                vm.IsTesting = false;
                StatusMessage = $"Test gestoppt: '{vm.DisplayName}'.";
                return;
            }
            await _fanController.StartFanTestAsync(vm.Id, 100.0).ConfigureAwait(true);
            vm.IsTesting = true;
            StatusMessage = $"Test läuft: '{vm.DisplayName}' bei 100% — nochmal klicken zum Stoppen.";
        }
        catch (Exception ex)
        {
            // After a failure the flag is read back from the controller, so the button matches the
            // fan's real test state.
            vm.IsTesting = _fanController.IsFanTesting(vm.Id);
            StatusMessage = $"Test-Fehler '{vm.DisplayName}': {ex.Message}";
            AppLogger.Error($"TestFan '{vm.DisplayName}' ({vm.Id}) failed: {ex.Message}", ex);
        }
    }

    [RelayCommand]
    private void StartEditFanLabel(FanChannelViewModel vm)
    {
        if (vm == null) return;
        vm.IsEditingLabel = true;
    }

    [RelayCommand]
    private void FinishEditFanLabel(FanChannelViewModel vm)
    {
        if (vm == null || _fanController == null) return;
        vm.IsEditingLabel = false;
        // The label is persisted through ApplyFanProfile, which trims it and stores a blank label
        // as null.
        ApplyFanProfile(vm);
    }

    // Poll tick: fan live state, sensor values, CPU dies, dashboard tiles and
    // the optional sensor history.
    private async Task RefreshFanLiveStateAsync()
    {
        // Fan rows missing from the controller snapshot keep their last values. Sensors missing
        // from the LHM snapshot are updated with null.
        if (_disposed) return;

        if (_fanController != null && Fans.Count > 0)
        {
            var states = _fanController.SnapshotStates().ToDictionary(s => s.FanId, s => s, StringComparer.Ordinal);
            foreach (var fan in Fans)
            {
                if (!states.TryGetValue(fan.Id, out var state)) continue;
                fan.AppliedPercent = state.AppliedPercent;
                fan.TargetPercent = state.TargetPercent;
                fan.SourceTempC = state.SourceTempC;
                fan.CurrentRpm = state.CurrentRpm;
            }
        }

        if (_sensorProvider != null)
        {
            try
            {
                var snapshot = await _sensorProvider.GetSnapshotAsync(CancellationToken.None).ConfigureAwait(true);
                // Checked again after the await, because the view model can be disposed while the
                // snapshot is read.
                if (_disposed) return;
                foreach (var sensor in Sensors)
                    sensor.Update(snapshot.Values.TryGetValue(sensor.Id, out var value) ? value : null);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Sensor snapshot failed: {ex.Message}");
            }
        }

        if (_disposed) return;
        // CPU dies and dashboard tiles read the sensor values just updated, so they run after the
        // snapshot.
        RefreshCpuDies();
        UpdateDashboardTiles();

        // Rows are built from the current values: sensors under their own id, fans under an id
        // prefixed with "rpm:". The history logger decides when to write.
        if (SensorLoggingEnabled && (Sensors.Count > 0 || Fans.Count > 0))
        {
            var rows = new List<(string Id, string Label, double? Value)>(Sensors.Count + Fans.Count);
            foreach (var s in Sensors)
                rows.Add((s.Id, s.Group + " " + s.Name + " (°C)", s.CurrentValue));
            foreach (var f in Fans)
                rows.Add(("rpm:" + f.Id, f.DisplayName + " (rpm)", f.CurrentRpm));
            _sensorHistory.Append(rows);
        }
    }

    // === Theme / navigation ==================================================

    [RelayCommand]
    private void ApplyTheme(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // Unknown theme names are only logged. An unchanged name does not reapply or persist.
        if (name is not ("DarkPro" or "Glass" or "Gaming"))
        {
            AppLogger.Warn($"ApplyTheme: ignored unknown theme '{name}'.");
            return;
        }
        if (ActiveTheme != name) ActiveTheme = name;
    }

    [RelayCommand]
    private void Navigate(string? route)
    {
        if (string.IsNullOrEmpty(route)) return;
        // Any non-empty route is accepted as is.
        CurrentView = route;
    }

    [RelayCommand]
    private void ApplyNavigationStyle(string? style)
    {
        if (string.IsNullOrWhiteSpace(style)) return;
        if (style is not ("Sidebar" or "TopTabs"))
        {
            AppLogger.Warn($"ApplyNavigationStyle: ignored unknown style '{style}'.");
            return;
        }
        if (NavigationStyle != style) NavigationStyle = style;
    }

    [RelayCommand]
    private void SetSensorThreshold(SensorViewModel sensor)
    {
        // The sensor parameter is only null-checked. PersistSettings rebuilds every threshold from
        // the whole Sensors list.
        if (sensor == null) return;
        PersistSettings();
    }

    private void PersistSettings()
    {
        // Without a sensor list (no Discover yet) keep the saved thresholds.
        Dictionary<string, double> thresholds;
        // Once sensors exist, the threshold map is rebuilt from them only. Sensors without a
        // threshold, and saved entries for sensors not in the current list, are dropped on that
        // save.
        if (Sensors.Count == 0)
        {
            thresholds = new Dictionary<string, double>(_settings.SensorThresholds, StringComparer.Ordinal);
        }
        else
        {
            thresholds = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var s in Sensors)
            {
                if (s.Threshold is { } threshold)
                    thresholds[s.Id] = threshold;
            }
        }

        _settings = _settings with
        {
            FavoriteColors = FavoriteColors.ToList(),
            ActiveTheme = ActiveTheme,
            NavigationStyle = NavigationStyle,
            SensorThresholds = thresholds,
        };
        _settingsStore.Save(_settings);
    }

    // === Virtual sensors =====================================================

    public IReadOnlyList<VirtualSensorDef> VirtualSensorDefs =>
        _settings.VirtualSensors.Select(s => s.ToDef()).ToList();

    public void SaveVirtualSensor(VirtualSensorDef def)
    {
        // Saving works as an upsert by Id, ordinal: an existing entry is removed and the new one
        // appended at the end. The controller and the dropdown are refreshed after the save.
        ArgumentNullException.ThrowIfNull(def);
        var list = _settings.VirtualSensors
            .Where(s => !string.Equals(s.Id, def.Id, StringComparison.Ordinal))
            .ToList();
        list.Add(VirtualSensorSetting.FromDef(def));
        _settings = _settings with { VirtualSensors = list };
        _settingsStore.Save(_settings);
        PushVirtualSensorsToController();
        RefreshVirtualTempSensorOptions();
        StatusMessage = $"Virtueller Sensor '{def.Name}' gespeichert ({def.SourceIds.Count} Quellen, {def.Op}).";
        AppLogger.Info($"Virtual sensor saved: {def.Id} '{def.Name}' op={def.Op} sources={def.SourceIds.Count} offset={def.OffsetC}");
    }

    public void DeleteVirtualSensor(string id)
    {
        var list = _settings.VirtualSensors
            .Where(s => !string.Equals(s.Id, id, StringComparison.Ordinal))
            .ToList();
        // An unchanged count means the id was not stored, so nothing is saved or refreshed.
        if (list.Count == _settings.VirtualSensors.Count) return;
        _settings = _settings with { VirtualSensors = list };
        _settingsStore.Save(_settings);
        PushVirtualSensorsToController();
        RefreshVirtualTempSensorOptions();
        StatusMessage = "Virtueller Sensor gelöscht.";
        AppLogger.Info("Virtual sensor deleted: " + id);
    }

    private void PushVirtualSensorsToController()
    {
        _fanController?.SetVirtualSensors(VirtualSensorDefs);
    }

    // Rebuilds the virtual entries in the temp-source dropdown (right after the
    // adaptive entry) and restores each fan's binding afterwards.
    private void RefreshVirtualTempSensorOptions()
    {
        // The fan bindings are snapshotted because removing the dropdown entries a fan points to
        // can change its selected TempSensorId.
        var bindings = Fans.Select(f => (Fan: f, SensorId: f.TempSensorId)).ToList();

        // Iterating backwards keeps the remaining indices valid while RemoveAt runs.
        for (var i = TempSensors.Count - 1; i >= 0; i--)
        {
            if (VirtualSensorDef.IsVirtualId(TempSensors[i].Id))
                TempSensors.RemoveAt(i);
        }

        // Virtual entries are inserted after the adaptive entry, sorted by name. With virtual
        // sensors B and A the order becomes adaptive, A, B, then the real sensors.
        var insertAt = TempSensors.Count > 0 && TempSensors[0].Id == "synthetic:adaptive-max" ? 1 : 0;
        foreach (var def in VirtualSensorDefs.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            TempSensors.Insert(insertAt++, new TempSensorOption(def.Id, "🧪 " + def.Name + " (virtuell)", null));

        foreach (var (fan, sensorId) in bindings)
        {
            if (!string.Equals(fan.TempSensorId, sensorId, StringComparison.Ordinal))
                fan.TempSensorId = sensorId;
        }
    }

    // === Property change hooks ===============================================

    partial void OnFanControllerEnabledChanged(bool value)
    {
        // Disabling does not stop the poll timer, so sensors and tiles keep updating.
        if (_fanController == null || _suppressFanControllerWrite) return;
        _fanController.SetControllerEnabled(value);
        if (value && !_fanPollTimer.IsEnabled)
            _fanPollTimer.Start();
    }

    partial void OnFanTickIntervalMsChanged(int value)
    {
        if (_fanController == null || _suppressFanControllerWrite) return;
        // Skipped during constructor seeding, since the value came from the controller to begin
        // with.
        _fanController.SetTickInterval(value);
    }

    partial void OnSelectedColorChanged(Color value)
    {
        // Produces uppercase two-digit hex, so (255, 128, 0) gives "#FF8000". Setting ColorHex
        // re-parses it to the same colour, so the round trip stops there.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        if (ColorHex != hex) ColorHex = hex;

        if (SelectedDevice != null)
        {
            SelectedDevice.DesiredColor = value;
        }
        else
        {
            foreach (var d in LedDevices)
                d.DesiredColor = value;
        }

        // Only live apply writes to hardware here. Without it, the colour waits for ApplyColor or
        // an effect.
        if (LiveApply) QueueLiveApply(value);
    }

    partial void OnColorHexChanged(string value)
    {
        try
        {
            // Only ArgumentException is caught. Text like "#FF0" while typing keeps the current
            // colour.
            var rgb = RgbColor.FromHex(value);
            var color = Color.FromRgb(rgb.R, rgb.G, rgb.B);
            if (color != SelectedColor) SelectedColor = color;
        }
        catch (ArgumentException)
        {
            // Incomplete hex while typing — keep the current colour.
        }
    }

    partial void OnSelectedDeviceChanged(LedDeviceViewModel? oldValue, LedDeviceViewModel? newValue)
    {
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null)
        {
            newValue.IsSelected = true;
            // Adopting the row's colour runs OnSelectedColorChanged. With live apply on, that
            // writes the same colour back to the selected device.
            if (newValue.DesiredColor != SelectedColor)
                SelectedColor = newValue.DesiredColor;
        }
    }

    partial void OnEffectSpeedChanged(double value) => RestartActiveEffectDebounced();

    partial void OnEffectBrightnessChanged(double value) => RestartActiveEffectDebounced();

    partial void OnSelectedDeviceFilterChanged(string value) => LedDevicesView?.Refresh();

    partial void OnSensorLoggingEnabledChanged(bool value)
    {
        // Updated before the suppress check, so constructor seeding also reaches the logger.
        _sensorHistory.Enabled = value;
        if (_suppressSensorLoggingPersist) return;
        _settings = _settings with { SensorLoggingEnabled = value };
        _settingsStore.Save(_settings);
        StatusMessage = value
            ? $"Sensor-Verlauf an — alle 5s nach {_sensorHistory.Directory}."
            : "Sensor-Verlauf aus.";
    }

    partial void OnActiveThemeChanged(string value)
    {
        try
        {
            // A theme that fails to apply is still persisted, so it is applied again from settings
            // at the next start.
            ThemeManager.ApplyTheme(value);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"ThemeManager.ApplyTheme('{value}') failed: {ex.Message}");
        }
        if (!_suppressThemePersist) PersistSettings();
    }

    partial void OnNavigationStyleChanged(string value)
    {
        // Navigation style is only persisted here; nothing is applied from this hook.
        if (_suppressThemePersist) return;
        AppLogger.Info($"NavigationStyle changed to '{value}'");
        PersistSettings();
    }

    partial void OnSelectedFanPresetChanged(string? value)
    {
        // These two are computed from SelectedFanPreset and raise no notifications of their own.
        OnPropertyChanged(nameof(HasFanPresetSelection));
        OnPropertyChanged(nameof(CanDeleteSelectedFanPreset));
    }
}
