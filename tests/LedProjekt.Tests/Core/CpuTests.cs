/*
 * Tests the Core CPU helpers: grouping cores into dies from L3 cache masks, aggregating per-thread
 * samples into per-die loads, and choosing the active die with hold rules. It also covers mapping
 * sensor names to die temperatures and describing a process's affinity per die. TwoDies builds a
 * topology from two L3 masks, and Load builds a CcdLoad whose average and maximum are equal, with
 * 8 threads. The expected German texts are the user-facing strings, compared exactly.
 */
using LedProjekt.Core.Cpu;

namespace LedProjekt.Tests.Core;

public class CpuTests
{
    private const long MB = 1024 * 1024;

    private static LogicalProcessor Lp(byte n) => new(0, n);

    /// <summary>
    /// The descriptors are passed second die first; as Grouping_BuildsDiesFromL3MasksAndMarksVCache
    /// shows, dies are still numbered by their processor numbers.
    /// </summary>
    private static CpuTopology TwoDies(ulong mask0, ulong mask1) => new("Test", CcdGrouping.Build(
        [new CacheDescriptor(3, 32 * MB, 0, mask1), new CacheDescriptor(3, 32 * MB, 0, mask0)], []), 4000);

    private static CcdLoad Load(int index, double avg, int parked = 0)
        => new(index, $"CCD{index}", false, avg, avg, parked, 8, null, null);

    [Fact]
    public void Grouping_BuildsDiesFromL3MasksAndMarksVCache()
    {
        var ccds = CcdGrouping.Build(
            [
                new CacheDescriptor(3, 32 * MB, 0, 0xFF00),
                new CacheDescriptor(3, 32 * MB, 0, 0x00FF),
                new CacheDescriptor(3, 96 * MB, 0, 0x00FF), // same die, larger size wins
                new CacheDescriptor(2, 1 * MB, 0, 0x0003),
            ],
            [new CoreDescriptor(0, 0x0300), new CoreDescriptor(0, 0x000C), new CoreDescriptor(0, 0x0003)]);

        Assert.Equal(2, ccds.Count);
        // The die with 0x00FF holds LPs 0–7 and becomes CCD0. Its larger 96 MB L3 against the
        // other die's 32 MB marks it as V-Cache.
        Assert.Equal("CCD0 · 3D V-Cache", ccds[0].Label);
        Assert.Equal(96 * MB, ccds[0].L3CacheBytes);
        Assert.Equal([Lp(0), Lp(1)], ccds[0].Cores[0].LogicalProcessors);
        // The cores are numbered 0, 1, 2 in processor order (LPs 0–1, 2–3, 8–9), not in descriptor
        // order. The L2 descriptor does not form a die.
        Assert.Equal([0, 1, 2], ccds.SelectMany(c => c.Cores).Select(c => c.Index));
        Assert.Equal(Lp(8), ccds[1].LogicalProcessors[0]);
        Assert.False(ccds[1].HasVCache);
    }

    [Fact]
    public void Grouping_EqualL3SizesHaveNoVCache()
        => Assert.False(TwoDies(0xF, 0xF0).HasVCacheDie);

    [Fact]
    public void Activity_AggregatesSamplesAndNamesParkedDie()
    {
        // CCD0 holds LPs 0–1 and CCD1 holds LPs 2–3.
        var topology = TwoDies(0x3, 0xC);
        var loads = CcdActivityResolver.Aggregate(topology,
            [
                new ProcessorSample(Lp(0), 20, false, 4000),
                new ProcessorSample(Lp(1), 90, false, 4500),
                new ProcessorSample(Lp(1), 40, false, 4500), // later sample wins
                new ProcessorSample(Lp(2), 0, true, null),   // LP 3 has no sample
            ],
            new Dictionary<int, double> { [1] = 55 });

        // CCD0 uses LP0 = 20 and the later LP1 = 40: average 30, max 40, top clock 4500 MHz.
        Assert.Equal((30.0, 40.0, 4500.0, (double?)null), (loads[0].AverageLoadPercent, loads[0].MaxLoadPercent, loads[0].MaxEffectiveMhz!.Value, loads[0].TemperatureC));
        // CCD1 counts only its sampled LP2, which is parked, so 1 of 1. The temperature key 1
        // attaches to CCD1.
        Assert.Equal((1, 1, (double?)null, (double?)55), (loads[1].ParkedProcessors, loads[1].TotalProcessors, loads[1].MaxEffectiveMhz, loads[1].TemperatureC));

        var activity = CcdActivityResolver.Resolve(loads);
        Assert.Equal(0, activity.CcdIndex);
        // A parked die beside a working one names the working die as active.
        Assert.Equal("CCD1 ist geparkt — Windows/AMD-Treiber fährt alles über CCD0.", activity.Reason);
    }

    [Fact]
    public void Activity_EmptyAndSingleDie()
    {
        Assert.Null(CcdActivityResolver.Resolve([]).CcdIndex);
        // A single die is active even at 0 % load.
        Assert.Equal(3, CcdActivityResolver.Resolve([Load(3, 0)]).CcdIndex);
    }

    [Theory]
    [InlineData(15, 30, null, 1)]     // ratio and gap met
    [InlineData(9, 4, null, null)]    // ratio met, gap under 10 points
    [InlineData(5, 1, null, null)]    // under the 8 % busy threshold
    [InlineData(5, 1, 0, 0)]          // held die keeps down to 1.5 %
    [InlineData(20, 15, 0, 0)]        // held die skips ratio/gap
    [InlineData(1, 0.5, 0, null)]     // held die below 1.5 %
    public void Activity_DominanceAndHold(double load0, double load1, int? previous, int? expected)
    {
        // previous is the die that was active in the prior frame, with an empty reason.
        var prev = previous is null ? null : new CcdActivity(previous, "");
        Assert.Equal(expected, CcdActivityResolver.Resolve([Load(0, load0), Load(1, load1)], prev).CcdIndex);
    }

    [Fact]
    public void TemperatureMapper_FirstReadingPerDieWins()
    {
        // "CCD1 (Tdie)" maps to index 0 with 60. The null reading for CCD2 is skipped, so "CCD2"
        // supplies index 1 with 65. "CCD1 (Tdie) #2" is ignored because index 0 is already set,
        // and the Core line names no die.
        var map = CcdTemperatureMapper.Map(
        [
            ("CCD1 (Tdie)", 60), ("CCD2 (Tdie)", null), ("Core (Tctl/Tdie)", 70),
            ("CCD1 (Tdie) #2", 99), ("CCD2", 65),
        ]);
        Assert.Equal(new Dictionary<int, double> { [0] = 60, [1] = 65 }, map);
    }

    [Theory]
    [InlineData("ccd3 Temp", 2)]
    [InlineData("CCD1_Tdie", -1)]
    [InlineData("CCD0", -1)]
    [InlineData("CCDs Average", -1)]
    [InlineData("Package", -1)]
    public void TemperatureMapper_ParsesOneBasedDieNumber(string name, int expected)
    {
        // On failure the out index must be -1; "CCD0" fails because the numbering is one-based.
        Assert.Equal(expected >= 0, CcdTemperatureMapper.TryParseDieIndex(name, out var index));
        Assert.Equal(expected, index);
    }

    [Theory]
    [InlineData(0xFFUL, 0UL, "Keine Einschränkung — der Prozess darf auf allen Dies laufen (Windows entscheidet pro Thread).")]
    [InlineData(0xFFUL, 0x3UL, "Per CPU-Sets fest auf CCD0 gebunden (2 von 4 Threads).")]
    [InlineData(0x13UL, 0UL, "Per Affinitätsmaske eingeschränkt — CCD0: 2/4, CCD1: 1/4.")]
    public void Affinity_DescribesBindingPerDie(ulong affinity, ulong cpuSets, string expected)
    {
        // Turns a bit mask into logical processors, bit b giving LP b in group 0.
        static LogicalProcessor[] Expand(ulong mask)
            => Enumerable.Range(0, 64).Where(b => (mask & (1UL << b)) != 0).Select(b => Lp((byte)b)).ToArray();

        var process = new ForegroundProcessInfo(1, "game", Expand(affinity), Expand(cpuSets), false);
        // With dies 0xF and 0xF0, affinity 0x13 covers LPs 0, 1 and 4, so CCD0 2/4 and CCD1 1/4.
        // CPU sets 0x3 pin to LPs 0–1 on CCD0.
        Assert.Equal(expected, ProcessAffinityAnalyzer.Describe(TwoDies(0xF, 0xF0), process));
    }

    [Fact]
    public void Affinity_UnknownTopologyIsNotRated()
    {
        var process = new ForegroundProcessInfo(1, "game", [Lp(0)], [], false);
        Assert.Equal("Keine Topologie — Bindung nicht bewertbar.", ProcessAffinityAnalyzer.Describe(CpuTopology.Unknown, process));
    }
}
