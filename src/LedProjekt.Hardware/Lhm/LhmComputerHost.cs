using System.Diagnostics;
using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Hardware.Lhm;

/// <summary>
/// Wraps a LibreHardwareMonitor <see cref="Computer"/> instance with deterministic disposal,
/// a retained update visitor, throttled refreshes and an explicit close-and-reopen recovery path.
///
/// <para>
/// A sensor read can fail mid-iteration (e.g. when a fan controller briefly disconnects from
/// the bus). <see cref="ForceReopen"/> recovers by closing and re-opening the computer.
/// </para>
///
/// <para>
/// All public methods are thread-safe. Every call takes a lock-guarded critical section so the
/// underlying <see cref="Computer"/> (which is not thread-safe) is never accessed concurrently.
/// </para>
/// </summary>
public sealed class LhmComputerHost : IDisposable
{
    /// <summary>
    /// Refreshes less than 150 ms after the last completed pass are skipped. For example, calls at
    /// 0, 100 and 200 ms update at 0 and 200 only.
    /// </summary>
    private static readonly TimeSpan MinRefreshAge = TimeSpan.FromMilliseconds(150);

    private readonly object _gate = new();
    private readonly UpdateVisitor _visitor = new();
    private Computer? _computer;
    private bool _disposed;

    // 0 means the retained hardware tree has never been updated since it was opened.
    private long _lastRefreshTimestamp;

    /// <summary>
    /// Number of times the host had to close-and-re-open the underlying Computer.
    /// A steadily growing count indicates a broken sensor that no recovery can fix.
    /// </summary>
    public int ReopenCount { get; private set; }

    /// <summary>
    /// Returns the wrapped <see cref="Computer"/>, opening it on first access.
    /// The caller MUST hold no other lock that LHM-bound code might want — this method
    /// itself takes the host's critical section.
    /// </summary>
    public Computer GetComputer()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _computer ??= OpenFreshLocked();
        }
    }

    /// <summary>Refreshes LHM sensor values under the host's critical section.</summary>
    public void Refresh()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RefreshLocked();
        }
    }

    /// <summary>
    /// Atomically refreshes the LHM sensor graph and runs <paramref name="reader"/> against it,
    /// all under one acquisition of the host's critical section.
    ///
    /// Doing <see cref="Refresh"/> and the subsequent reads in two separate critical sections would
    /// let another caller's refresh mutate the sensor graph in between, causing values from
    /// different refresh waves to land in one snapshot.
    ///
    /// Use this entry point whenever a refresh and the reads that follow must be atomic.
    /// </summary>
    public T RefreshAndRead<T>(Func<Computer, T> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // If the computer was just opened, its timestamp is 0, so the refresh below always
            // runs.
            _computer ??= OpenFreshLocked();
            RefreshLocked();
            // The reader runs while the lock is held, so a slow reader blocks every other caller.
            // The lock is re-entrant, so the same thread can call back into the host.
            return reader(_computer);
        }
    }

    /// <summary>
    /// Runs <paramref name="reader"/> against the wrapped <see cref="Computer"/> without refreshing
    /// the hardware tree first.
    ///
    /// Use this for fields with their own staleness policy: they read the already-refreshed tree
    /// instead of forcing a fresh host-wide visitor pass.
    /// </summary>
    public T Read<T>(Func<Computer, T> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _computer ??= OpenFreshLocked();
            return reader(_computer);
        }
    }

    /// <summary>
    /// Closes the <see cref="Computer"/> and opens a fresh one.
    /// First-call safe: if no instance is alive yet, it opens one and still increments
    /// <see cref="ReopenCount"/>.
    /// </summary>
    public void ForceReopen()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                // Close failures are ignored so the reopen still happens.
                _computer?.Close();
            }
            catch (Exception)
            {
                // Close() can throw if the underlying driver already lost the device.
                // We still re-open — that's the whole point.
            }

            _computer = OpenFreshLocked();
            // The count rises only after the new computer has opened successfully.
            ReopenCount++;
        }
    }

    /// <summary>
    /// Summarizes each top-level hardware node and its sensor counts without refreshing the tree.
    /// Returns an empty list if the computer has not been opened yet.
    /// </summary>
    public IReadOnlyList<LhmHardwareInfo> SnapshotHardwareInfo()
    {
        lock (_gate)
        {
            // This path does not check for disposal. After Dispose the computer is null, so it
            // returns an empty list instead of throwing.
            if (_computer is null)
            {
                return Array.Empty<LhmHardwareInfo>();
            }

            var result = new List<LhmHardwareInfo>();
            foreach (var hw in _computer.Hardware)
            {
                int total = 0, temps = 0, fans = 0;
                CountSensors(hw, ref total, ref temps, ref fans);
                result.Add(new LhmHardwareInfo(hw.Name, hw.HardwareType.ToString(), total, temps, fans));
            }
            return result;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                _computer?.Close();
            }
            catch (Exception)
            {
                // Already-closed-device on a worn-out system: ignore at shutdown.
            }
            _computer = null;
        }
    }

    private void RefreshLocked()
    {
        if (_computer is null)
        {
            return;
        }

        // A timestamp of 0 means no pass has run since opening, so the throttle is bypassed.
        if (_lastRefreshTimestamp != 0 && Stopwatch.GetElapsedTime(_lastRefreshTimestamp) < MinRefreshAge)
        {
            return;
        }

        _computer.Accept(_visitor);
        // The stamp is taken after the pass, so the 150 ms counts from its end. If Accept throws,
        // the old stamp remains and the next call tries again.
        _lastRefreshTimestamp = Stopwatch.GetTimestamp();
    }

    private Computer OpenFreshLocked()
    {
        var c = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsStorageEnabled = true,
            IsNetworkEnabled = false,
        };
        c.Open();
        // A fresh computer has never been updated, so its first refresh must not be throttled.
        _lastRefreshTimestamp = 0;
        return c;
    }

    /// <summary>
    /// Counts include all sub-hardware recursively. Sensors other than temperature and fan add only
    /// to the total.
    /// </summary>
    private static void CountSensors(IHardware hw, ref int total, ref int temp, ref int fan)
    {
        foreach (var s in hw.Sensors)
        {
            total++;
            if (s.SensorType == SensorType.Temperature) temp++;
            else if (s.SensorType == SensorType.Fan) fan++;
        }
        foreach (var sub in hw.SubHardware)
        {
            CountSensors(sub, ref total, ref temp, ref fan);
        }
    }
}

/// <summary>
/// Compact summary of a hardware branch of the LHM tree: what hardware LHM detected and how many
/// sensors it surfaced per category.
/// </summary>
public sealed record LhmHardwareInfo(string Name, string HardwareType, int SensorTotal, int TemperatureCount, int FanCount);
