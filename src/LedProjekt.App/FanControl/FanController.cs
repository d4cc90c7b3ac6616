using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core.Capability;
using LedProjekt.Core.FanCurves;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.FanControl;

/// <summary>
/// Echtzeit-Controller: regelt alle <see cref="IFanProvider">Lüfter</see> mit ihrem Profil.
/// Tick-Loop: Temperatur holen → Kurve auswerten → PWM schreiben.
/// Manuell / Software-Kurve / Zieltemperatur / Aus / BIOS-Auto sind frei wählbar.
/// </summary>
public sealed class FanController : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Selecting this id makes the fan follow the hottest plausible CPU, GPU, LPC or motherboard
    /// temperature.
    /// </summary>
    public const string AdaptiveSensorId = "synthetic:adaptive-max";
    /// <summary>Lüfter-Provider (PWM schreiben, BIOS-Freigabe, Drehzahl lesen).</summary>
    private readonly IFanProvider _fanProvider;
    /// <summary>Sensor-Snapshot-Quelle.</summary>
    private readonly ISensorProvider _sensorProvider;
    /// <summary>Persistenz für die FanProfileSet.</summary>
    private readonly FanProfileStore _store;

    /// <summary>Timestamp des letzten Ticks (für dt).</summary>
    private long _lastTickTimestamp;
    /// <summary>Aktueller Profil-Stand (veränderbar via UpdateProfile/SetTickInterval).</summary>
    private FanProfileSet _profiles;

    /// <summary>CTS des Run-Loops.</summary>
    private CancellationTokenSource? _runCts;
    /// <summary>Background-Task des Run-Loops.</summary>
    private Task? _runTask;
    /// <summary>Latest background hand-back task; later starts and tests wait for it.</summary>
    private Task? _handBackTask;
    /// <summary>Idempotentes Disposal.</summary>
    private int _disposed;
    private Task? _disposeTask;
    /// <summary>Guards all shared controller state.</summary>
    private readonly Lock _gate = new();

    /// <summary>Per-Fan Kurven-Auswertungszustand.</summary>
    private readonly Dictionary<string, FanCurveEvaluator> _evaluators = new(StringComparer.Ordinal);
    /// <summary>Per-Fan Target-Temp-Controller.</summary>
    private readonly Dictionary<string, TargetTempController> _targetControllers = new(StringComparer.Ordinal);
    /// <summary>Letzter reportierter Zustand pro Fan (für UI/Telemetrie).</summary>
    private readonly Dictionary<string, FanLiveState> _liveState = new(StringComparer.Ordinal);
    /// <summary>Serializes PWM writes for each fan between the control loop and calibration.</summary>
    private readonly Dictionary<string, SemaphoreSlim> _fanGates = new(StringComparer.Ordinal);
    /// <summary>Active test or calibration session for each fan.</summary>
    private readonly Dictionary<string, FanTestSession> _tests = new(StringComparer.Ordinal);
    /// <summary>Temp-Source konnte nicht aufgelöst werden (aus Logging-Spam-Schutz).</summary>
    private readonly HashSet<string> _unresolvedTempFans = new(StringComparer.Ordinal);
    private readonly HashSet<string> _biosReleasedFans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _releaseFailures = new(StringComparer.Ordinal);

    /// <summary>Snapshot der aktuell aktiven virtuellen Sensoren (copy-on-write).</summary>
    private IReadOnlyList<VirtualSensorDef> _virtualSensors = Array.Empty<VirtualSensorDef>();

    /// <summary>Loads the persisted profiles and repairs invalid zero-RPM calibration records.</summary>
    /// <param name="fanProvider">Fan hardware provider.</param>
    /// <param name="sensorProvider">Sensor provider.</param>
    /// <param name="store">Profile persistence store.</param>
    public FanController(IFanProvider fanProvider, ISensorProvider sensorProvider, FanProfileStore store)
    {
        _fanProvider = fanProvider;
        _sensorProvider = sensorProvider;
        _store = store;
        _profiles = RepairInvalidCalibrationDamage(store.Load(), out var repaired);
        if (repaired > 0)
        {
            _store.Save(_profiles);
            AppLogger.Warn($"FanController: {repaired} Profil(e) repariert — ungültige 0-rpm-Kalibrierung entfernt und Minimum=100% zurückgesetzt.");
        }
    }

    /// <summary>Removes calibration accepted by older versions when no RPM was measured and resets its impossible 100% minimum.</summary>
    private static FanProfileSet RepairInvalidCalibrationDamage(FanProfileSet set, out int repaired)
    {
        repaired = 0;
        foreach (var (_, profile) in set.Profiles)
        {
            // Only calibrations marked invalid are removed. Valid ones and profiles without
            // calibration are left untouched.
            if (profile.Calibration is not { IsValid: false }) continue;
            var tuning = profile.Tuning;
            if (tuning is not null && tuning.MinPercent >= 99)
                tuning = tuning with { MinPercent = 0, SpinUpPercent = tuning.SpinUpPercent >= 99 ? 30 : tuning.SpinUpPercent };
            set = set.WithProfile(profile with { Calibration = null, Tuning = tuning });
            repaired++;
        }
        return set;
    }

    /// <summary>Snapshot of the current profile set.</summary>
    public FanProfileSet Profiles
    {
        get { using (_gate.EnterScope()) return _profiles; }
    }

    /// <summary>True while the run loop task is executing.</summary>
    public bool IsRunning
    {
        get { using (_gate.EnterScope()) return _runTask is { IsCompleted: false }; }
    }

    /// <summary>Latest per-fan runtime state.</summary>
    public IReadOnlyList<FanLiveState> SnapshotStates()
    {
        using (_gate.EnterScope())
            return [.. _liveState.Values];
    }

    /// <summary>Returns the stored profile for a fan, or a fresh default profile.</summary>
    /// <param name="fanId">Stable fan id.</param>
    public FanProfile GetProfile(string fanId)
    {
        using (_gate.EnterScope()) return _profiles.GetOrDefault(fanId);
    }

    /// <summary>Persists and publishes a new per-fan profile atomically.</summary>
    public void UpdateProfile(FanProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _profiles.Profiles.TryGetValue(profile.FanId, out var previous);
            // An incoming profile without calibration keeps the stored one, so editing other
            // settings does not drop a measured calibration.
            if (profile.Calibration is null && previous?.Calibration is not null)
                profile = profile with { Calibration = previous.Calibration };
            _profiles = _profiles.WithProfile(profile);   // immutable copy-on-write
            _store.Save(_profiles);
            // Evaluator and controller state are rebuilt from the new profile on the next tick.
            _evaluators.Remove(profile.FanId);            // Reset evaluator state on profile change
            _targetControllers.Remove(profile.FanId);
            _unresolvedTempFans.Remove(profile.FanId);

            if (profile.Mode == FanMode.BiosDefault)
            {
                // Cancel test for this fan
                CancelTestLocked(profile.FanId);

                // Schedule BIOS hand-back
                _ = Task.Run(() => HandFanBackToBiosAsync(profile.FanId));
            }
        }

        AppLogger.Info($"Fan profile updated: {profile.FanId} mode={profile.Mode} temp={profile.TempSensorId ?? "<none>"} manual={profile.ManualPercent:F0}%");
    }

    /// <summary>Register virtual sensors for temp-source resolution (copy-on-write replacement).</summary>
    public void SetVirtualSensors(IReadOnlyList<VirtualSensorDef> defs)
    {
        ArgumentNullException.ThrowIfNull(defs);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _virtualSensors = defs;
        }
        AppLogger.Info($"FanController: {defs.Count} virtual sensor(s) registered.");
    }

    /// <summary>Start or stop the entire control loop (hard disable).</summary>
    /// <param name="enabled">Whether fan control should run.</param>
    public void SetControllerEnabled(bool enabled)
    {
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _profiles = _profiles with { ControllerEnabled = enabled };
            _store.Save(_profiles);
            if (enabled) Start();
            else StopLocked();
        }
    }

    /// <summary>Sets the control-loop tick interval, clamped to 200..10000 ms.</summary>
    /// <param name="millis">Requested interval.</param>
    public void SetTickInterval(int millis)
    {
        // For example, 50 becomes 200, and 60000 becomes 10000.
        var clamped = Math.Clamp(millis, 200, 10_000);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _profiles = _profiles with { TickIntervalMs = clamped };
            _store.Save(_profiles);
        }
    }

    /// <summary>Starts the run loop after any pending BIOS hand-back has finished.</summary>
    public void Start()
    {
        Task? handBack;
        CancellationToken token;
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_runTask is { IsCompleted: false }) return;
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();
            token = _runCts.Token;
            // The new loop waits for any pending hand-back, so its first PWM write cannot
            // interleave with a release still in progress.
            handBack = Volatile.Read(ref _handBackTask);
            _lastTickTimestamp = 0;
            _runTask = Task.Run(async () =>
            {
                if (handBack is not null)
                {
                    try { await handBack.ConfigureAwait(false); }
                    catch (Exception ex) { AppLogger.Warn("Previous BIOS release was not confirmed (" + ex.Message + "); starting fan control anyway."); }
                }
                // If Stop ran while the loop was waiting for the hand-back, the loop never starts.
                token.ThrowIfCancellationRequested();
                await RunLoopAsync(token).ConfigureAwait(false);
            });

            AppLogger.Info($"FanController started (tick={_profiles.TickIntervalMs}ms, profiles={_profiles.Profiles.Count}).");
        }
    }

    /// <summary>Stops the run loop without waiting for the hand-back.</summary>
    public void Stop()
    {
        _ = StopAsync();
    }

    /// <summary>Cancels the run loop and every per-fan test, then hands fans back to firmware.</summary>
    /// <returns>Task that completes when the hand-back has been attempted.</returns>
    public Task StopAsync()
    {
        using var scope = _gate.EnterScope();
        // After disposal, return the dispose task so a stop does not queue a second hand-back
        // behind it.
        return Volatile.Read(ref _disposed) != 0 && _disposeTask is not null ? _disposeTask : StopLocked();
    }

    private Task StopLocked()
    {
        var loop = _runTask;
        var cts = _runCts;
        // Start cancellation here, but await it only in the background task, so token callbacks
        // never run while this thread holds the gate.
        var cancellation = cts?.CancelAsync() ?? Task.CompletedTask;
        _runTask = null;
        _runCts = null;
        foreach (var fanId in _tests.Keys.ToArray())
            CancelTestLocked(fanId);
        // Each hand-back waits for the previous one, so releases run in order. A faulted earlier
        // release is logged and covered by the full release pass below.
        var previousHandBack = Volatile.Read(ref _handBackTask);
        _handBackTask = Task.Run(async () =>
        {
            if (previousHandBack is not null)
            {
                try { await previousHandBack.ConfigureAwait(false); }
                catch (Exception ex) { AppLogger.Warn("Retrying previous incomplete fan release: " + ex.Message); }
            }
            try { await cancellation.ConfigureAwait(false); }
            catch (Exception ex) { AppLogger.Warn("Fan cancellation callback failed: " + ex.Message); }
            // The hand-back waits for the loop task to end, so no tick can write PWM after the
            // fans have been released.
            try { if (loop is not null) await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLogger.Warn("Fan loop stopped with error: " + ex.Message); }
            finally { cts?.Dispose(); }
            // This runs after the loop and all tests are cancelled. If it throws after three
            // passes, the task is faulted, and Start and BeginTestAsync log that instead of
            // failing.
            await HandAllFansBackToBiosAsync().ConfigureAwait(false);
        });
        AppLogger.Info("FanController stopping — waiting for outstanding writes before BIOS hand-back.");
        return _handBackTask;
    }

    /// <summary>Loop: pro Iteration TickAsync, dann Delay(interval) — ConfigureAwait(false) durchgängig.</summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLogger.Error("FanController tick failed: " + ex.Message, ex); }

            int intervalMs;
            using (_gate.EnterScope()) intervalMs = _profiles.TickIntervalMs;
            try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Ein Tick: Temp abrufen, pro Lüfter Profil auswerten und PWM schreiben. ConfigureAwait(false).</summary>
    private async Task TickAsync(CancellationToken ct)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        double dtSeconds;
        using (_gate.EnterScope())
        {
            // The first tick after Start has no previous timestamp and assumes one full interval.
            // For example, 1000 ms gives dt 1.0 s. Later ticks use the measured elapsed time.
            dtSeconds = _lastTickTimestamp == 0 ? _profiles.TickIntervalMs / 1000.0 : (now - _lastTickTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency;
            _lastTickTimestamp = now;
        }
        var snapshot = await _sensorProvider.GetSnapshotAsync(ct).ConfigureAwait(false);
        var fans = await _fanProvider.EnumerateFansAsync(ct).ConfigureAwait(false);
        foreach (var fan in fans)
        {
            if (!fan.IsWritable) continue;
            var writeGate = GetFanGate(fan.Id);
            // The fan gate is held across reading state, evaluating and writing, so test and
            // calibration writes never interleave with a tick's write.
            await writeGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                FanTestSession? test;
                FanProfile? profileSnapshot;
                using (_gate.EnterScope())
                {
                    // Returning here still releases the fan gate in the finally block.
                    if (Volatile.Read(ref _disposed) != 0) return;
                    _tests.TryGetValue(fan.Id, out test);
                    _profiles.Profiles.TryGetValue(fan.Id, out profileSnapshot);
                }
                // A fan under test is never driven by its profile. A held-duty test rewrites its
                // duty each tick. A calibration session (HeldDuty null) is left alone, because the
                // sweep writes on its own.
                if (test is not null)
                {
                    if (test.HeldDuty is { } heldDuty && !test.Token.IsCancellationRequested)
                        await WritePwmAsync(fan, heldDuty, ct).ConfigureAwait(false);
                    else if (test.Token.IsCancellationRequested && test.FinishTask?.IsFaulted == true)
                        _ = Task.Run(() => ObserveTestCancellationAsync(fan.Id, test), CancellationToken.None);
                    continue;
                }
                if (profileSnapshot is not null)
                    await ApplyProfileAsync(fan, profileSnapshot, snapshot, dtSeconds, ct).ConfigureAwait(false);
            }
            finally { writeGate.Release(); }
        }
    }

    /// <summary>Wertet ein Profil aus und schreibt die daraus resultierende PWM auf den Lüfter.</summary>
    private async Task ApplyProfileAsync(LedProjekt.Core.Capability.FanChannel fan, FanProfile profile,
        SensorSnapshot snapshot, double dtSeconds, CancellationToken ct)
    {
        try
        {
            switch (profile.Mode)
            {
                case FanMode.BiosDefault:
                    await ReleaseToBiosAsync(fan, profile, ct).ConfigureAwait(false);
                    return;
                case FanMode.Off:
                    await WritePwmAsync(fan, 0, ct).ConfigureAwait(false);
                    RecordState(fan, profile, 0, null, null);
                    return;
                case FanMode.Manual:
                    var manual = Math.Clamp(profile.ManualPercent, 0, 100);
                    await WritePwmAsync(fan, manual, ct).ConfigureAwait(false);
                    RecordState(fan, profile, manual, null, null);
                    return;
                case FanMode.Auto:
                case FanMode.TargetTemp:
                    // An unreadable source fails safe to firmware control. The warning is logged
                    // once per fan until a reading succeeds again.
                    var tempC = ReadTempC(profile.TempSensorId, snapshot);
                    if (tempC is null)
                    {
                        bool firstFailure;
                        using (_gate.EnterScope()) firstFailure = _unresolvedTempFans.Add(fan.Id);
                        if (firstFailure) AppLogger.Warn($"Fan {fan.Id}: temp source '{profile.TempSensorId ?? "<none>"}' unreadable — failing safe to BIOS.");
                        await ReleaseToBiosAsync(fan, profile, ct).ConfigureAwait(false);
                        return;
                    }
                    using (_gate.EnterScope()) _unresolvedTempFans.Remove(fan.Id);

                    if (profile.Mode == FanMode.TargetTemp)
                    {
                        TargetTempController? controller;
                        using (_gate.EnterScope())
                        {
                            if (!_targetControllers.TryGetValue(fan.Id, out controller))
                            {
                                controller = new TargetTempController();
                                _targetControllers[fan.Id] = controller;
                            }
                        }
                        var targetOutput = controller.Evaluate(profile.TargetTempC, profile.EffectiveTuning, tempC.Value, dtSeconds);
                        await WritePwmAsync(fan, targetOutput, ct).ConfigureAwait(false);
                        RecordState(fan, profile, targetOutput, tempC, null);
                        return;
                    }

                    FanCurveEvaluator? evaluator;
                    using (_gate.EnterScope())
                    {
                        if (!_evaluators.TryGetValue(fan.Id, out evaluator))
                        {
                            evaluator = new FanCurveEvaluator();
                            _evaluators[fan.Id] = evaluator;
                        }
                    }
                    var eval = evaluator.Evaluate(profile.Curve, profile.EffectiveTuning, tempC.Value, dtSeconds);
                    var outputPercent = eval.OutputPercent;
                    // Only positive outputs are mapped through calibration, so a 0% output stays
                    // 0%.
                    if (profile.UseRpmCurve && outputPercent > 0)
                    {
                        var calibration = profile.Calibration;
                        if (calibration is not null && calibration.MaxRpm > 0)
                        {
                            // The curve output is read as a share of the calibrated maximum. For
                            // example, 50% with MaxRpm 2000 asks for 1000 rpm, and DutyForRpm
                            // turns that into a duty.
                            var rpm = outputPercent / 100.0 * calibration.MaxRpm;
                            outputPercent = calibration.DutyForRpm(rpm);
                        }
                    }
                    await WritePwmAsync(fan, outputPercent, ct).ConfigureAwait(false);
                    RecordState(fan, profile, outputPercent, tempC, eval.TargetPercent);
                    return;
                default:
                    return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { AppLogger.Error("Failed to apply profile for fan " + fan.Id + ": " + ex.Message, ex); }
    }

    /// <summary>Reads a temperature from a normal sensor, a virtual sensor, or the adaptive maximum of the CPU/GPU/board sensors.</summary>
    /// <returns>Celsius value, or null when unavailable.</returns>
    private double? ReadTempC(string? sensorId, SensorSnapshot snapshot)
    {
        if (string.IsNullOrEmpty(sensorId)) return null;
        if (VirtualSensorDef.IsVirtualId(sensorId))
        {
            IReadOnlyList<VirtualSensorDef> defs;
            using (_gate.EnterScope()) defs = _virtualSensors;
            return defs.FirstOrDefault(d => string.Equals(d.Id, sensorId, StringComparison.Ordinal))?.Evaluate(snapshot.Values);
        }

        if (sensorId == AdaptiveSensorId)
        {
            var max = double.NegativeInfinity;
            foreach (var (id, value) in snapshot.Values)
            {
                // Readings at or below 0 and above 130 °C are ignored as implausible when taking
                // the maximum.
                if (IsAdaptiveSourceSensor(id) && value > 0 && value <= 130 && value > max)
                    max = value;
            }
            // With no usable source sensor the result is null, and the fan falls back to firmware
            // control.
            return max == double.NegativeInfinity ? null : max;
        }

        return snapshot.Values.TryGetValue(sensorId, out var reading) ? reading : null;
    }

    /// <summary>Classifies a temperature identifier as an adaptive throttle-source sensor.</summary>
    /// <param name="sensorId">Sensor id to classify.</param>
    /// <returns>True for CPU/GPU/LPC/motherboard temperature sensors.</returns>
    public static bool IsAdaptiveSourceSensor(string sensorId)
    {
        if (!sensorId.Contains("/temperature/", StringComparison.Ordinal)) return false;
        return sensorId.StartsWith("/amdcpu/", StringComparison.Ordinal)
            || sensorId.StartsWith("/intelcpu/", StringComparison.Ordinal)
            || sensorId.StartsWith("/gpu", StringComparison.Ordinal)
            || sensorId.StartsWith("/lpc/", StringComparison.Ordinal)
            || sensorId.StartsWith("/motherboard/", StringComparison.Ordinal);
    }

    /// <summary>Stores the latest evaluation result for UI and telemetry consumption.</summary>
    private void RecordState(LedProjekt.Core.Capability.FanChannel fan, FanProfile profile,
        double appliedPercent, double? tempC, double? targetPercent = null)
    {
        using (_gate.EnterScope())
        {
            _liveState[fan.Id] = new FanLiveState(
                fan.Id, fan.Name, profile.Mode, appliedPercent, fan.CurrentRpm,
                tempC, profile.TempSensorId, DateTimeOffset.UtcNow, targetPercent);
        }
    }

    /// <summary>Records that a fan was deliberately returned to BIOS control.</summary>
    /// <param name="fan">Fan hardware snapshot.</param>
    /// <param name="profile">Profile that triggered the release.</param>
    private void RecordReleasedState(LedProjekt.Core.Capability.FanChannel fan, FanProfile profile)
        => RecordState(fan, profile with { Mode = FanMode.BiosDefault }, 0, null);

    /// <summary>Returns the write serialization gate for <paramref name="fanId"/>, creating it on first
    /// use.</summary>
    private SemaphoreSlim GetFanGate(string fanId)
    {
        using (_gate.EnterScope()) return _fanGates.TryGetValue(fanId, out var gate) ? gate : _fanGates[fanId] = new SemaphoreSlim(1, 1);
    }

    /// <summary>Writes a PWM value and clears any stale hand-back flag.</summary>
    private async Task WritePwmAsync(LedProjekt.Core.Capability.FanChannel fan, double duty, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using (_gate.EnterScope())
        {
            // Clearing the released flag before writing means a later Auto tick calls
            // SetFanAutoAsync again instead of skipping.
            _biosReleasedFans.Remove(fan.Id);
        }
        await _fanProvider.SetFanPwmAsync(fan, duty, ct).ConfigureAwait(false);
    }

    /// <summary>Releases a fan to BIOS control once, caching the result so subsequent ticks can skip.</summary>
    /// <returns>True if the driver has already been released (or this call released it); false on failure.</returns>
    private async Task<bool> ReleaseToBiosAsync(LedProjekt.Core.Capability.FanChannel fan, FanProfile profile, CancellationToken ct)
    {
        // Once released, a held BIOS-Auto fan stops being rewritten each tick (feedback-loop + EC
        // wear). Released per fan until the next PWM write.
        using (_gate.EnterScope()) if (_biosReleasedFans.Contains(fan.Id)) return true;
        // A fan counts as released only after the provider call succeeds. On failure the flag
        // stays clear, so the next tick retries.
        try
        {
            await _fanProvider.SetFanAutoAsync(fan, ct).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                _biosReleasedFans.Add(fan.Id);
                _releaseFailures.Remove(fan.Id);
                // Curve and target controller state are dropped, so a later return to software
                // control starts fresh.
                _evaluators.Remove(fan.Id);
                _targetControllers.Remove(fan.Id);
            }
            RecordReleasedState(fan, profile);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            int failureCount;
            using (_gate.EnterScope()) { failureCount = _releaseFailures.GetValueOrDefault(fan.Id) + 1; _releaseFailures[fan.Id] = failureCount; }
            var firstFailure = failureCount == 1;
            // Log pacing: a warning on the 1st failure, then errors on the 3rd and every 30th
            // failure.
            if (firstFailure) AppLogger.Warn("Fan " + fan.Id + ": BIOS release failed; will retry: " + ex.Message);
            else if (failureCount == 3 || failureCount % 30 == 0) AppLogger.Error($"Fan {fan.Id}: BIOS release still failing after {failureCount} attempts; firmware control is NOT confirmed.", ex);
            return false;
        }
    }

    /// <summary>Hands a fan whose profile is set to Auto back to BIOS control.</summary>
    /// <returns>Task that completes after the hand-back attempt.</returns>
    private async Task HandFanBackToBiosAsync(string fanId)
    {
        var writeGate = GetFanGate(fanId);
        await writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            FanProfile profile;
            using (_gate.EnterScope())
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                profile = _profiles.GetOrDefault(fanId);
                // The profile or test state may have changed between scheduling and running. The
                // release goes ahead only if the fan is still Auto and not under test.
                if (profile.Mode != FanMode.BiosDefault || _tests.ContainsKey(fanId)) return;
            }
            var fan = await ResolveWritableFanAsync(fanId, CancellationToken.None).ConfigureAwait(false);
            // Up to three attempts 100 ms apart. Failure after that is only logged here.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (await ReleaseToBiosAsync(fan, profile, CancellationToken.None).ConfigureAwait(false)) return;
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { AppLogger.Warn("Failed to release fan " + fanId + " to BIOS: " + ex.Message); }
        finally { writeGate.Release(); }
    }

    /// <summary>Re-enumerate all fans and release each to BIOS control (used on stop/shutdown), up to 3 passes.</summary>
    /// <returns>Task that completes when all fans have been handed back or the retries are exhausted.</returns>
    private async Task HandAllFansBackToBiosAsync()
    {
        // Up to three full passes. The fan list is enumerated again each pass, and an enumeration
        // failure counts as a failed pass.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var allReleased = true;
            try
            {
                var fans = await _fanProvider.EnumerateFansAsync(CancellationToken.None).ConfigureAwait(false);
                foreach (var fan in fans.Where(f => f.IsWritable))
                {
                    var writeGate = GetFanGate(fan.Id);
                    await writeGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        FanProfile profile;
                        using (_gate.EnterScope()) profile = _profiles.GetOrDefault(fan.Id);
                        allReleased &= await ReleaseToBiosAsync(fan, profile, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally { writeGate.Release(); }
                }
                if (allReleased) return;
            }
            catch (Exception ex) { allReleased = false; AppLogger.Warn("Could not enumerate fans for BIOS release: " + ex.Message); }
            if (attempt < 2) await Task.Delay(100).ConfigureAwait(false);
        }
        // Throwing faults the hand-back task, so Start, BeginTestAsync and a later StopLocked can
        // see that the release was not confirmed.
        throw new InvalidOperationException("Fan BIOS release failed after three attempts.");
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        using (_gate.EnterScope())
        {
            // A repeat dispose reuses the running or finished stop, but retries it if the previous
            // one faulted.
            if (_disposeTask is null || _disposeTask.IsFaulted)
            {
                // The flag is set before stopping, so ticks, hand-backs and test writes that check
                // it return early.
                _disposed = 1;
                _disposeTask = StopLocked();
            }
            return new ValueTask(_disposeTask);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        try
        {
            // Waits at most 5 s; after that shutdown goes on with the release still pending.
            if (!DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)))
                AppLogger.Warn("Fan shutdown is still pending; hardware has not confirmed BIOS release.");
        }
        catch (Exception ex) { AppLogger.Warn("Shutdown fan release incomplete: " + ex.Message); }
    }

    public bool IsFanTesting(string fanId)
    {
        using (_gate.EnterScope()) return _tests.ContainsKey(fanId);
    }

    public async Task StartFanTestAsync(string fanId, double pwmPercent = 100, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(fanId);
        ThrowIfDisposed();
        var fan = await ResolveWritableFanAsync(fanId, ct).ConfigureAwait(false);
        var session = await BeginTestAsync(fanId, Math.Clamp(pwmPercent, 0, 100), ct).ConfigureAwait(false);
        try
        {
            await WriteTestDutyAsync(fan, session, session.HeldDuty!.Value).ConfigureAwait(false);
        }
        catch { await FinishTestAsync(fanId, session).ConfigureAwait(false); throw; }
        AppLogger.Info($"Fan test STARTED: {fanId} -> {session.HeldDuty:F0}%");
        // Keep the test running — user must call StopFanTestAsync to resume.
    }

    public async Task StopFanTestAsync(string fanId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(fanId);
        FanTestSession? session;
        using (_gate.EnterScope())
        {
            _tests.TryGetValue(fanId, out session);
        }

        if (session is not null)
            await FinishTestAsync(fanId, session).ConfigureAwait(false);
    }

    /// <summary>Runs a fan at a fixed PWM for a short time, then hands it back.</summary>
    /// <param name="fanId">Fan to test.</param>
    /// <param name="durationMs">Run duration in milliseconds.</param>
    /// <param name="pwmPercent">PWM level 0..100.</param>
    public async Task TestFanAsync(string fanId, int durationMs = 3000, double pwmPercent = 100, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(fanId);
        ArgumentOutOfRangeException.ThrowIfNegative(durationMs);
        ThrowIfDisposed();
        var fan = await ResolveWritableFanAsync(fanId, ct).ConfigureAwait(false);
        var session = await BeginTestAsync(fanId, Math.Clamp(pwmPercent, 0, 100), ct).ConfigureAwait(false);
        try
        {
            await WriteTestDutyAsync(fan, session, session.HeldDuty!.Value).ConfigureAwait(false);
            await Task.Delay(durationMs, session.Token).ConfigureAwait(false);
        }
        finally { await FinishTestAsync(fanId, session).ConfigureAwait(false); }
    }

    /// <summary>Determines the lowest start duty and the RPM at fixed duty points:
    /// 1. Stop the fan (PWM 0) and wait up to 15s for RPM to read 0 twice in a row.
    ///    - If RPM never reaches 0 → MinStart = 0% and the 0% point keeps the measured RPM (always-on fan).
    /// 2. If the fan stopped: increase PWM in 5% steps from 5% up to 50%.
    ///    - At each step, wait 3s, check if RPM &gt; 0. If yes → MinStart found, stop.
    ///    - If it never spins → MinStart stays at 100%.
    /// 3. Measure 20%, 40%, 60%, 80% and 100%: wait 4s each, sample RPM twice (1s apart), average.
    /// A valid result is stored in the fan's profile.</summary>
    public async Task<FanCalibration> CalibrateFanAsync(string fanId, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(fanId);
        ThrowIfDisposed();
        var fan = await ResolveWritableFanAsync(fanId, ct).ConfigureAwait(false);
        var session = await BeginTestAsync(fanId, null, ct).ConfigureAwait(false);
        // From here on, the session token is used. It is linked to the caller's token and also
        // fires when the test is stopped or superseded.
        ct = session.Token;
        AppLogger.Info($"Calibration START: {fanId} ('{fan.Name}')");
        try
        {
            var points = new List<CalibrationPoint>();

            // Phase 1: Find stopping RPM
            progress?.Report("Anlauf-Punkt suchen — Lüfter wird gestoppt…");
            await WriteTestDutyAsync(fan, session, 0).ConfigureAwait(false);

            // Stays 100 when the fan is stopped but does not spin at any step up to 50%.
            var minStart = 100.0;
            var stopped = false;
            var finalRpm = 0.0;
            var zeroStreak = 0;

            for (var i = 0; i < 15 && !stopped; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                finalRpm = await ReadRpmAsync(fanId, ct).ConfigureAwait(false);
                zeroStreak = finalRpm <= 0 ? zeroStreak + 1 : 0;
                // Two zero readings in a row are needed, so one dropped tachometer sample does not
                // count as a stop.
                stopped = zeroStreak >= 2; // RPM == 0 twice in a row
                if (i % 3 == 2) // Report every 3rd second
                    progress?.Report($"Warte auf Stillstand… ({finalRpm:F0} rpm)");
            }

            if (!stopped)
            {
                // A fan that never stops within 15 s is treated as always-on. Its 0% point records
                // the last measured RPM.
                minStart = 0;
                points.Add(new CalibrationPoint(0, finalRpm));
            }
            else
            {
                points.Add(new CalibrationPoint(0, 0));

                for (var duty = 5.0; duty <= 50; duty += 5)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report($"Anlauf-Punkt suchen — teste {duty:F0}%…");
                    await WriteTestDutyAsync(fan, session, duty).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);

                    var rpm = await SampleRpmAsync(fanId, ct).ConfigureAwait(false);
                    if (rpm > 0)
                    {
                        minStart = duty;
                        break;
                    }
                }
            }

            var measureDuties = new[] { 20.0, 40.0, 60.0, 80.0, 100.0 };
            foreach (var duty in measureDuties)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Messe {duty:F0}% …");
                await WriteTestDutyAsync(fan, session, duty).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                var measuredRpm = await SampleRpmAsync(fanId, ct).ConfigureAwait(false);
                points.Add(new CalibrationPoint(duty, measuredRpm));
            }

            var calibration = new FanCalibration(points, minStart, DateTimeOffset.UtcNow);
            // An invalid result is returned but not stored. The constructor removes invalid
            // records that were stored before.
            if (calibration.IsValid)
            {
                using (_gate.EnterScope())
                {
                    ct.ThrowIfCancellationRequested();
                    // The result is saved only if this session is still the fan's active test. A
                    // superseded calibration discards its result.
                    if (_tests.GetValueOrDefault(fanId) == session)
                    {
                        var updated = _profiles.GetOrDefault(fanId) with { Calibration = calibration };
                        _profiles = _profiles.WithProfile(updated);
                        _store.Save(_profiles);
                    }
                }
            }

            AppLogger.Info($"Calibration DONE: {fanId} minStart={minStart:F0}% maxRpm={calibration.MaxRpm:F0} valid={calibration.IsValid}");
            return calibration;
        }
        finally
        {
            await FinishTestAsync(fanId, session).ConfigureAwait(false);
        }
    }

    /// <summary>Samples RPM over a short calibration window and returns the average of two readings.</summary>
    /// <param name="fanId">Fan to read.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Average of two RPM readings sampled one second apart.</returns>
    private async Task<double> SampleRpmAsync(string fanId, CancellationToken ct)
    {
        var first = await ReadRpmAsync(fanId, ct).ConfigureAwait(false);
        await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        var second = await ReadRpmAsync(fanId, ct).ConfigureAwait(false);
        return (first + second) / 2.0;
    }

    /// <param name="fanId">Fan id to read.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>RPM value, or 0 when the fan is not found.</returns>
    private async Task<double> ReadRpmAsync(string fanId, CancellationToken ct)
    {
        var writeGate = GetFanGate(fanId);
        // RPM reads take the fan gate too, so calibration samples are serialized with loop writes.
        await writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            var fans = await _fanProvider.EnumerateFansAsync(ct).ConfigureAwait(false);
            var fan = fans.FirstOrDefault(f => f.Id == fanId);
            // A fan missing from the list reads as 0 rpm, which the stop detection treats as
            // stopped.
            return fan?.CurrentRpm ?? 0;
        }
        finally { writeGate.Release(); }
    }

    /// <summary>Validates that a fan id resolves to a writable fan hardware channel.</summary>
    /// <param name="fanId">Fan id to resolve.</param>
    /// <param name="ct">Cancellation token.</param>
    private async Task<LedProjekt.Core.Capability.FanChannel> ResolveWritableFanAsync(string fanId, CancellationToken ct)
    {
        var fans = await _fanProvider.EnumerateFansAsync(ct).ConfigureAwait(false);
        var fan = fans.FirstOrDefault(f => f.Id == fanId) ?? throw new InvalidOperationException("Fan '" + fanId + "' not found.");
        if (!fan.IsWritable) throw new InvalidOperationException("Fan '" + fanId + "' is not writable.");
        return fan;
    }

    /// <summary>Throws if the manager has been disposed.</summary>
    /// <exception cref="ObjectDisposedException">Thrown when the manager has been disposed.</exception>
    private void ThrowIfDisposed()
    {
        using (_gate.EnterScope()) ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

    /// <summary>Registers a new fan test and waits until any previous hand-back task has completed.</summary>
    /// <param name="fanId">Fan identifier.</param>
    /// <param name="heldDuty">Manual PWM to hold, or null for calibration sweeps.</param>
    /// <param name="ct">Cancellation token for this test session.</param>
    private async Task<FanTestSession> BeginTestAsync(string fanId, double? heldDuty, CancellationToken ct)
    {
        while (true)
        {
            Task? previousHandBack;
            using (_gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                ct.ThrowIfCancellationRequested();
                previousHandBack = Volatile.Read(ref _handBackTask);
                // Registers only when no hand-back is pending. Otherwise it waits and checks
                // again, since another hand-back may have started meanwhile.
                if (previousHandBack is not { IsCompleted: false })
                {
                    if (previousHandBack is { IsFaulted: true })
                        AppLogger.Warn("Starting fan test after an unconfirmed BIOS release: " + previousHandBack.Exception?.GetBaseException().Message);
                    // Any existing test on this fan is cancelled and replaced by the new session.
                    CancelTestLocked(fanId);
                    var session = new FanTestSession(heldDuty, ct);
                    _tests[fanId] = session;
                    // The observer finishes the test when the session token fires, including when
                    // the caller's token is cancelled.
                    _ = Task.Run(() => ObserveTestCancellationAsync(fanId, session), CancellationToken.None);
                    _evaluators.Remove(fanId);
                    _targetControllers.Remove(fanId);
                    return session;
                }
            }
            // A failed hand-back is not thrown here; the next pass logs it and starts the test. A
            // cancelled token throws at the top of that pass.
            await previousHandBack.WaitAsync(ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    /// <summary>Writes a duty to a fan if the session has not been superseded by another test or disposal.</summary>
    /// <param name="fan">Fan to write.</param>
    /// <param name="session">Active test session.</param>
    /// <param name="duty">PWM value.</param>
    private async Task WriteTestDutyAsync(LedProjekt.Core.Capability.FanChannel fan, FanTestSession session, double duty)
    {
        var writeGate = GetFanGate(fan.Id);
        await writeGate.WaitAsync(session.Token).ConfigureAwait(false);
        try
        {
            using (_gate.EnterScope())
            {
                session.Token.ThrowIfCancellationRequested();
                // Writes stop once the controller is disposed or another session owns the fan.
                if (Volatile.Read(ref _disposed) != 0 || _tests.GetValueOrDefault(fan.Id) != session)
                    throw new OperationCanceledException("Fan test was superseded.", session.Token);
            }
            await WritePwmAsync(fan, duty, session.Token).ConfigureAwait(false);
        }
        finally { writeGate.Release(); }
    }

    /// <summary>Finishes a fan test and hands the fan back to BIOS unless the running control loop takes it over.</summary>
    /// <returns>Task that completes when the fan has been handed back.</returns>
    private Task FinishTestAsync(string fanId, FanTestSession session)
    {
        using var stateScope = _gate.EnterScope();
        // A finish already in progress or done is reused. A faulted one is retried.
        if (session.FinishTask is { IsFaulted: false } existing) return existing;
        // A session that is no longer current has nothing to hand back.
        if (_tests.GetValueOrDefault(fanId) != session) return Task.CompletedTask;
        session.Cancel();
        return session.FinishTask = Task.Run(() => FinishTestCoreAsync(fanId, session));
    }

    private async Task FinishTestCoreAsync(string fanId, FanTestSession session)
    {
        var writeGate = GetFanGate(fanId);
        await writeGate.WaitAsync().ConfigureAwait(false);
        var completed = false;
        try
        {
            FanProfile profile;
            using (_gate.EnterScope())
            {
                if (_tests.GetValueOrDefault(fanId) != session) return;
                _evaluators.Remove(fanId);
                _targetControllers.Remove(fanId);
                profile = _profiles.GetOrDefault(fanId);
                // With the loop running and a non-Auto profile, the loop takes the fan over on its
                // next tick, so no release is needed.
                if (profile.Mode != FanMode.BiosDefault && IsRunning) { completed = true; return; }
            }
            var fan = await ResolveWritableFanAsync(fanId, CancellationToken.None).ConfigureAwait(false);
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (await ReleaseToBiosAsync(fan, profile, CancellationToken.None).ConfigureAwait(false)) { completed = true; return; }
                await Task.Delay(100).ConfigureAwait(false);
            }
            // The session stays registered after this failure, so the tick loop's faulted-finish
            // check can try the cleanup again.
            throw new InvalidOperationException("Could not release fan '" + fanId + "' after test.");
        }
        finally
        {
            // The session is unregistered only on success and only if it is still current, so a
            // newer test is never removed.
            using (_gate.EnterScope()) if (completed && _tests.GetValueOrDefault(fanId) == session) CancelTestLocked(fanId);
            writeGate.Release();
        }
    }

    private void CancelTestLocked(string fanId)
    {
        // Removing a session cancels it and disposes its source once that cancellation has
        // completed.
        if (!_tests.Remove(fanId, out var session)) return;
        var cancellation = session.Cancel();
        _ = DisposeTestCancellationAsync(session, cancellation);
    }

    private async Task ObserveTestCancellationAsync(string fanId, FanTestSession session)
    {
        try { await Task.Delay(Timeout.Infinite, session.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        try { await FinishTestAsync(fanId, session).ConfigureAwait(false); }
        catch (Exception ex) { AppLogger.Warn($"Cancelled fan test cleanup ({fanId}): {ex.Message}"); }
    }

    private static async Task DisposeTestCancellationAsync(FanTestSession session, Task cancellation)
    {
        try { await cancellation.ConfigureAwait(false); }
        catch (Exception ex) { AppLogger.Warn("Fan test cancellation callback failed: " + ex.Message); }
        finally { session.Cancellation.Dispose(); }
    }

    private sealed class FanTestSession
    {
        private Task? _cancellationTask;

        public CancellationTokenSource Cancellation { get; }

        public CancellationToken Token { get; }

        public double? HeldDuty { get; }

        public Task? FinishTask { get; set; }

        /// <returns>The single cancellation task of this session.</returns>
        public Task Cancel() => _cancellationTask ??= Cancellation.CancelAsync();

        public FanTestSession(double? heldDuty, CancellationToken callerToken)
        {
            // Linking makes the caller's token cancel the session as well.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
            Token = Cancellation.Token;
            HeldDuty = heldDuty;
        }
    }
}
