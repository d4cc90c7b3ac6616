/*
 * Drives CpuViewModel with CcdSnapshot values built the way CcdMonitor.Sample builds them, over a
 * fixed two-die topology. Snapshot turns a per-thread load array into ProcessorSamples and runs
 * them through CcdActivityResolver.Aggregate and Resolve. Passing the previous Activity back in
 * chains frames, so the resolver's hold logic and the view model's event log see a sequence. Each
 * test calls ApplyTopology before Update. One test uses the real CcdMonitor and expects it to be
 * unavailable on the test machine.
 */
using LedProjekt.App.ViewModels;
using LedProjekt.Core.Cpu;
using LedProjekt.Hardware.Cpu;

namespace LedProjekt.Tests.App;

public class SensorsCpuTests
{
    /// <summary>
    /// Group 0, thread number n.
    /// </summary>
    private static LogicalProcessor Lp(byte n) => new(0, n);

    // CCD0 = CPUs 0-3, CCD1 = CPUs 4-7, equal L3 (no V-Cache).
    private static readonly CpuTopology Topology = new("Test-CPU", CcdGrouping.Build(
        [new CacheDescriptor(3, 32L << 20, 0, 0xF0), new CacheDescriptor(3, 32L << 20, 0, 0x0F)], []), 4000);

    /// <summary>A snapshot as CcdMonitor.Sample builds it: Core's aggregate and resolver over the samples.</summary>
    private static CcdSnapshot Snapshot(DateTimeOffset at, double[] loads, IReadOnlyDictionary<int, double>? temps = null,
        CcdActivity? previous = null, TrackedProcess? recent = null)
    {
        // A load of exactly 0 marks the thread parked with no clock; any other load gets 4000 +
        // load MHz, so 80 % reads as 4080 MHz.
        var samples = loads.Select((l, i) => new ProcessorSample(Lp((byte)i), l, l == 0, l == 0 ? null : 4000 + l)).ToList();
        var ccds = CcdActivityResolver.Aggregate(Topology, samples, temps);
        // recent?.Process fills the foreground slot, and the tracked process carries its timestamp
        // for the "vor N s" text.
        return new CcdSnapshot(at, ccds, samples, CcdActivityResolver.Resolve(ccds, previous), recent?.Process, recent);
    }

    [Fact]
    public void Cpu_TilesFollowTheSnapshotWithDieTemperaturesFromSensorNames()
    {
        var vm = new CpuViewModel();
        vm.ApplyTopology(Topology, null);
        var now = DateTimeOffset.UtcNow;
        var game = new ForegroundProcessInfo(42, "game", Enumerable.Range(0, 8).Select(i => Lp((byte)i)).ToArray(), [], false);
        // Sensor names are one-based, so CCD1 maps to index 0 (61.5 °C) and CCD2 to index 1 (48
        // °C).
        var temps = CcdTemperatureMapper.Map([("Ryzen — CCD1 (Tdie)", 61.5), ("Ryzen — CCD2 (Tdie)", 48)]);

        // CCD0 averages (80+60+40+20)/4 = 50 with max 80. CCD1 averages (0+0+0+5)/4 = 1.25, shown
        // as 1 %, with three zero loads parked. The game was tracked 7 s before now.
        vm.Update(Snapshot(now, [80, 60, 40, 20, 0, 0, 0, 5], temps, recent: new TrackedProcess(game, now.AddSeconds(-7))), Topology);

        Assert.True(vm.IsAvailable);
        Assert.True(vm.IsMultiDie);
        Assert.Equal("2 Compute-Dies · 8 Threads", vm.StatusText);
        var (ccd0, ccd1) = (vm.Ccds[0], vm.Ccds[1]);
        Assert.Equal((50.0, 80.0, 4080.0, 61.5, true), (ccd0.AverageLoadPercent, ccd0.MaxLoadPercent, ccd0.MaxEffectiveMhz, ccd0.TemperatureC, ccd0.IsActive));
        Assert.Equal((48.0, false, "3 von 4 Threads geparkt"), (ccd1.TemperatureC, ccd1.IsActive, ccd1.ParkedText));
        // CPU 4 is the first thread of CCD1: load 0, parked, no clock.
        Assert.Equal(new CcdTileViewModel.ThreadRow("CPU 4", 0, true, null), ccd1.Threads[0]);
        Assert.Equal("CCD0 trägt die Last (50 % vs. 1 % auf CCD1).", vm.ActivityReason);
        Assert.Equal("game (PID 42) · zuletzt im Vordergrund vor 7 s", vm.ForegroundText);
        Assert.StartsWith("Keine Einschränkung", vm.ForegroundBinding);
    }

    [Fact]
    public void Cpu_UnavailableMonitorOnThisMachineShowsItsReasonInsteadOfTiles()
    {
        using var monitor = new CcdMonitor();
        monitor.Initialize();
        var vm = new CpuViewModel();
        vm.ApplyTopology(monitor.Topology, monitor.UnavailableReason);
        // ApplyTopology receives the monitor's UnavailableReason, so the status and activity text
        // show that reason and no tiles are built.
        vm.Update(monitor.Sample(), monitor.Topology);

        Assert.False(vm.IsAvailable);
        Assert.Empty(vm.Ccds);
        Assert.StartsWith("CPU-Topologie konnte nicht gelesen werden", vm.StatusText);
        Assert.Equal(vm.StatusText, vm.ActivityReason);
        Assert.Empty(vm.Events);
    }

    [Fact]
    public void Cpu_EventsLogDieHandOversAfterTheBaselineButNotIdleFrames()
    {
        var vm = new CpuViewModel();
        vm.ApplyTopology(Topology, null);
        var t = DateTimeOffset.UtcNow;

        var first = Snapshot(t, [90, 90, 90, 90, 0.5, 0.5, 0.5, 0.5]);
        vm.Update(first, Topology);                                                   // baseline on CCD0
        // Feeding the first frame's Activity back in lets the resolver and the view model compare
        // frames.
        var second = Snapshot(t.AddSeconds(1), [0.5, 0.5, 0.5, 0.5, 90, 90, 90, 90], previous: first.Activity);
        vm.Update(second, Topology);                                                  // CCD0 → CCD1
        // At 1 % on every thread no die is busy, so this frame adds no event; the first frame is
        // only the baseline. That leaves the single CCD0 → CCD1 hand-over.
        vm.Update(Snapshot(t.AddSeconds(2), [1, 1, 1, 1, 1, 1, 1, 1], previous: second.Activity), Topology); // idle

        Assert.EndsWith("System → CCD1", Assert.Single(vm.Events));
    }
}
