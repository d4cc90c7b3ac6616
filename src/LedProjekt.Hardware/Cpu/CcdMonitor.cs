using System.Runtime.Versioning;
using LedProjekt.Core.Cpu;

namespace LedProjekt.Hardware.Cpu;

/// <summary>
/// Owns the CPU cache topology and the PDH processor counters used to sample per-CCD load and clock.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CcdMonitor : IDisposable
{
    public const string Id = "cpu-ccd";

    private readonly ForegroundProcessProbe _foreground = new();
    private readonly Lock _gate = new();

    private TrackedProcess _recent;

    private PdhProcessorCounters _counters;
    private bool _initialized;
    private bool _disposed;

    public CpuTopology Topology { get; private set; } = CpuTopology.Unknown;

    public CcdSnapshot Latest { get; private set; } = CcdSnapshot.Empty;

    /// <summary><see langword="null"/> while sampling works; otherwise the specific reason the CCD view is empty,
    /// e.g. the Windows performance counters being unavailable.</summary>
    public string UnavailableReason { get; private set; }

    /// <summary>
    /// Detects the topology and opens the PDH counters once. Does nothing on later calls.
    /// The CPU name is passed to topology detection; <see langword="null"/> for auto-detection.
    /// </summary>
    public void Initialize(string processorName = null)
    {
        // _initialized is set before the work runs, so detection that throws is not retried. Only
        // the first caller's processorName counts, and IsAvailableAsync passes none.
        using (_gate.EnterScope())
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            InitializeCore(processorName);
        }
    }

    private void InitializeCore(string processorName)
    {
        Topology = NativeCpuTopology.Detect(processorName);
        // Without a known topology no counters are opened. Measure then returns an empty snapshot
        // carrying this reason.
        if (!Topology.IsKnown)
        {
            UnavailableReason = "CPU-Topologie konnte nicht gelesen werden " +
                                "(GetLogicalProcessorInformationEx lieferte keine L3-Caches).";
            return;
        }

        // TryOpen returns null on success and otherwise a description of the problem.
        _counters = new PdhProcessorCounters(Topology.BaseFrequencyMhz);
        string counterProblem = _counters.TryOpen();
        if (counterProblem != null)
        {
            // The counters are disposed and cleared so that Measure and IsAvailableAsync treat
            // them as missing.
            _counters.Dispose();
            _counters = null;

            UnavailableReason = "Windows-Leistungsindikatoren nicht verfügbar: " +
                                $"{counterProblem}. Ein 'lodctr /R' in einer Admin-Konsole baut die Indikator-Tabellen neu auf.";
            return;
        }

        UnavailableReason = null;
    }

    /// <summary>Initializes on first use and reports whether topology and counters are usable.</summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Initialize();

        return Task.FromResult(Topology.IsKnown && _counters != null);
    }

    /// <summary>
    /// Takes a fresh estimate of load/clock from the interval since the previous call
    /// and publishes it as <see cref="Latest"/>. The caller supplies optional temperatures.
    /// </summary>
    public CcdSnapshot Sample(IReadOnlyDictionary<int, double> temperatures = null)
    {
        // The gate serializes counter reads and the updates to Latest and _recent. Measure reads
        // the previous Latest.Activity.
        using (_gate.EnterScope())
        {
            CcdSnapshot snapshot = Measure(temperatures);
            Latest = snapshot;

            return snapshot;
        }
    }

    /// <summary>
    /// Returns <see cref="Latest"/> if it is no older than <paramref name="maxAge"/>; otherwise samples anew.
    /// </summary>
    public CcdSnapshot GetOrSample(TimeSpan maxAge, IReadOnlyDictionary<int, double> temperatures = null) =>
        DateTimeOffset.UtcNow - Latest.CapturedAt <= maxAge
            ? Latest
            : Sample(temperatures);

    private CcdSnapshot Measure(IReadOnlyDictionary<int, double> temperatures)
    {
        if (_counters == null || !Topology.IsKnown)
        {
            return CcdSnapshot.Empty with
            {
                CapturedAt = DateTimeOffset.UtcNow,
                Activity = new CcdActivity(null, UnavailableReason ?? "CPU-Überwachung nicht verfügbar."),
            };
        }

        IReadOnlyList<ProcessorSample> perLogical = _counters.Sample();
        // An empty counter read produces a placeholder snapshot with no CCD data and a start-up
        // message instead of zeros.
        if (perLogical.Count == 0)
        {
            return CcdSnapshot.Empty with
            {
                CapturedAt = DateTimeOffset.UtcNow,
                Activity = new CcdActivity(null, "Messung läuft an …"),
            };
        }

        // The timestamp is taken after the counter read, so CapturedAt is never earlier than the
        // data.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var ccds = CcdActivityResolver.Aggregate(Topology, perLogical, temperatures);

        ForegroundProcessInfo foreground = _foreground.Read();
        return new CcdSnapshot(
            now,
            ccds,
            perLogical,
            CcdActivityResolver.Resolve(ccds, Latest.Activity),
            foreground,
            TrackRecent(foreground, now));
    }

    /// <summary>The most recently seen application; kept while its process runs and hidden once it is gone.</summary>
    private TrackedProcess TrackRecent(ForegroundProcessInfo foreground, DateTimeOffset now)
    {
        // A new foreground application replaces the tracked one and takes a fresh timestamp. With
        // no foreground application, the last one stays until its process exits.
        if (foreground != null)
        {
            _recent = new TrackedProcess(foreground, now);
            return _recent;
        }

        if (_recent != null && !ForegroundProcessProbe.IsRunning(_recent.Process.ProcessId))
        {
            _recent = null;
        }

        return _recent;
    }

    public void Dispose()
    {
        // The gate keeps the counters from being released while Sample reads them. Repeated calls
        // do nothing.
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _counters?.Dispose();
            _counters = null;
        }

        GC.SuppressFinalize(this);
    }
}
