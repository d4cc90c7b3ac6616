using System.Globalization;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using LedProjekt.Core.Cpu;

namespace LedProjekt.App.ViewModels;

/// <summary>
/// Live view model for the CPU page: one tile per compute die plus the
/// foreground application and the scheduling reason that picked the die.
/// </summary>
public sealed partial class CpuViewModel : ObservableObject
{
    /// <summary>Recent die hand-overs for the diagnostic log (newest first).</summary>
    public ObservableCollection<string> Events { get; } = new();

    /// <summary>One tile per compute die, ordered by index.</summary>
    public ObservableCollection<CcdTileViewModel> Ccds { get; } = new();

    [ObservableProperty]
    public partial string ProcessorName { get; set; } = "CPU wird erkannt …";

    /// <summary>False when the topology could not be established and tiles are hidden.</summary>
    [ObservableProperty]
    public partial bool IsAvailable { get; set; }

    /// <summary>True on die-to-die parts such as the 9950X3D.</summary>
    [ObservableProperty]
    public partial bool IsMultiDie { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Noch keine Messung.";

    [ObservableProperty]
    public partial string ActivityReason { get; set; } = "Noch keine Messung.";

    [ObservableProperty]
    public partial string ForegroundText { get; set; } = "Kein Vordergrund-Prozess erkannt.";

    [ObservableProperty]
    public partial string ForegroundBinding { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasForeground { get; set; }

    private const int MaxEvents = 60;

    // Die-to-die switches worth writing into the diagnostic log.
    private int? _lastActiveCcd;
    private string? _lastForegroundName;
    private bool _seeded;

    /// <summary>
    /// Applies the discovered (and possibly error case) topology and rebuilds
    /// the tiles.
    /// </summary>
    /// <param name="topology">Die topology from the CPU probe.</param>
    /// <param name="unavailableReason">Reason shown instead of the tiles, or <c>null</c>.</param>
    public void ApplyTopology(CpuTopology topology, string? unavailableReason)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ProcessorName = topology.ProcessorName;
        // Tiles show only when the topology is known and no reason was given.
        IsAvailable = topology.IsKnown && unavailableReason is null;
        IsMultiDie = topology.IsMultiDie;

        // Clearing first means repeated topology calls rebuild the tiles instead of appending
        // duplicates.
        Ccds.Clear();
        foreach (var ccd in topology.Ccds)
        {
            Ccds.Add(new CcdTileViewModel(ccd, topology.IsMultiGroup));
        }

        // A given reason replaces the summary, e.g. 2 dies with 32 threads otherwise read "2
        // Compute-Dies · 32 Threads".
        StatusText = unavailableReason ?? (topology.IsMultiDie
            ? $"{topology.Ccds.Count} Compute-Dies · {topology.LogicalProcessorCount} Threads" +
              (topology.HasVCacheDie ? " · 3D V-Cache erkannt" : string.Empty)
            : "Diese CPU hat nur ein Compute-Die — es gibt nichts zu verteilen.");
    }

    /// <summary>Applies one die snapshot: per-thread load, per-die load and the scheduling reason.</summary>
    /// <param name="snapshot">The monitor's snapshot.</param>
    /// <param name="topology">Topology the tiles were built from (thread → die assignment).</param>
    public void Update(CcdSnapshot snapshot, CpuTopology topology)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(topology);

        ActivityReason = snapshot.Activity.Reason;

        // With no per-thread samples the tiles keep their previous values instead of dropping to
        // zero.
        if (snapshot.Processors.Count > 0)
        {
            var byProcessor = new Dictionary<LogicalProcessor, ProcessorSample>(snapshot.Processors.Count);
            foreach (var sample in snapshot.Processors)
            {
                // The indexer overwrites rather than throws, so a processor reported twice keeps
                // its last sample.
                byProcessor[sample.Processor] = sample;
            }

            foreach (var load in snapshot.Ccds)
            {
                // Dies in the snapshot without a matching tile are skipped, as happens when the
                // topology and snapshot disagree.
                var tile = Ccds.FirstOrDefault(t => t.Index == load.CcdIndex);
                tile?.Update(load, snapshot.Activity.CcdIndex == load.CcdIndex);
                tile?.UpdateThreads(byProcessor);
            }
        }

        UpdateForeground(snapshot, topology);
        RecordEvents(snapshot);
    }

    private void UpdateForeground(CcdSnapshot snapshot, CpuTopology topology)
    {
        var recent = snapshot.Recent;
        if (recent is null)
        {
            HasForeground = false;
            ForegroundText = "Kein Vordergrund-Prozess erkannt.";
            ForegroundBinding = string.Empty;
            return;
        }

        var process = recent.Process;
        var age = recent.AgeSeconds(snapshot.CapturedAt);
        // Under 2 s the process counts as the current foreground; older entries show their age
        // with no decimals, e.g. 7.4 s becomes "vor 7 s".
        var lagText = age < 2.0
            ? process.IsFullScreen ? " · Vollbild" : string.Empty
            : string.Format(CultureInfo.CurrentCulture, " · zuletzt im Vordergrund vor {0:F0} s", age);

        HasForeground = true;
        ForegroundText = $"{process.ProcessName} (PID {process.ProcessId}){lagText}";
        ForegroundBinding = ProcessAffinityAnalyzer.Describe(topology, process);
    }

    private void RecordEvents(CcdSnapshot snapshot)
    {
        var activeDie = snapshot.Activity.CcdIndex;
        var foregroundName = snapshot.Recent?.Process.ProcessName;

        if (!_seeded)
        {
            // The first frame only establishes a baseline — a system that
            // started busy on a die is no event worth reporting.
            _seeded = true;
            _lastActiveCcd = activeDie;
            _lastForegroundName = foregroundName;
            return;
        }

        // A frame with no single active die never counts as a change and keeps the previous die,
        // so returning to the same die after ambiguous frames is not logged as a hand-over.
        var dieChanged = activeDie.HasValue && activeDie != _lastActiveCcd;
        var appChanged = foregroundName is not null &&
                         !string.Equals(foregroundName, _lastForegroundName, StringComparison.Ordinal);
        if (!dieChanged && !appChanged)
        {
            return;
        }

        // Only non-null values replace the baseline, so frames without a die or app do not erase
        // what the next comparison is measured against.
        if (activeDie.HasValue)
        {
            _lastActiveCcd = activeDie;
        }

        if (foregroundName is not null)
        {
            _lastForegroundName = foregroundName;
        }

        // A die with no tile still gets a readable name from its index, e.g. index 1 gives "CCD1".
        var die = activeDie is { } index
            ? Ccds.FirstOrDefault(t => t.Index == index)?.Label ?? $"CCD{index}"
            : "kein eindeutiges Die";
        // A null foreground name leaves _lastForegroundName untouched above, so a die-only event
        // names the last known app, and "System" appears only if none was ever seen.
        var app = foregroundName ?? _lastForegroundName ?? "System";

        Events.Insert(0, string.Format(
            CultureInfo.CurrentCulture,
            "{0:HH:mm:ss} · {1} → {2}",
            snapshot.CapturedAt.ToLocalTime(),
            app,
            die));
        // Newest entries go in at index 0, so trimming from the end drops the oldest and keeps at
        // most MaxEvents (60) lines.
        while (Events.Count > MaxEvents)
        {
            Events.RemoveAt(Events.Count - 1);
        }
    }
}
