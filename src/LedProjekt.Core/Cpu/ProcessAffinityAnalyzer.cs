using System;
using System.Collections.Generic;
using System.Linq;

namespace LedProjekt.Core.Cpu;

/// <summary>
/// Zerlegt die effektive Bindung eines Prozesses je Die — wie viele seiner logischen Prozessoren
/// jedes Die erreichen darf — und leitet daraus eine kurze Aussage für die Oberfläche ab.
/// </summary>
public static class ProcessAffinityAnalyzer
{
    /// <summary>
    /// Zerlegt restrictedTo je Die der Topologie — ein Eintrag je Die, in der Folge der Topologie.
    /// </summary>
    public static IReadOnlyList<ProcessDieBinding> Analyze(
        CpuTopology topology, IReadOnlyList<LogicalProcessor> restrictedTo)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(restrictedTo);

        // Duplicates in restrictedTo count once, so AllowedProcessors never exceeds the die's own
        // count.
        var restricted = new HashSet<LogicalProcessor>(restrictedTo);
        var result = new List<ProcessDieBinding>(topology.Ccds.Count);
        foreach (var die in topology.Ccds)
        {
            // Processors in restrictedTo that belong to no die are not counted anywhere.
            var allowed = die.LogicalProcessors.Count(restricted.Contains);
            result.Add(new ProcessDieBinding(
                die.Index, die.Label, allowed, die.LogicalProcessors.Count));
        }
        return result;
    }

    /// <summary>
    /// Der effektive Bindungssatz: die CPU-Sets, sofern welche gesetzt sind — sonst die
    /// Affinitätsmaske.
    /// </summary>
    public static IReadOnlyList<LogicalProcessor> EffectiveProcessors(
        ForegroundProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // An empty CPU-set list means none are set, so the affinity mask applies instead.
        return process.CpuSetProcessors.Count > 0
            ? process.CpuSetProcessors : process.AffinityProcessors;
    }

    /// <summary>
    /// Eine kurze Aussage über die Bindung — welche Dies der Prozess nutzen darf.
    /// </summary>
    public static string Describe(CpuTopology topology, ForegroundProcessInfo process)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(process);

        var restricted = EffectiveProcessors(process);
        var dies = Analyze(topology, restricted);
        var source = process.CpuSetProcessors.Count > 0 ? "CPU-Sets" : "Affinitätsmaske";
        // Must come before the All check, since All over an empty list is true and would report no
        // restriction for an unknown topology.
        if (dies.Count == 0)
        {
            return "Keine Topologie — Bindung nicht bewertbar.";
        }
        if (dies.All(b => b.IsFullyAllowed))
        {
            return "Keine Einschränkung — der Prozess darf auf allen Dies laufen (Windows entscheidet pro Thread).";
        }

        // Partially allowed dies count as pinned too, so one die with 8 of 16 threads yields the
        // single-die message.
        var pinned = dies.Where(b => !b.IsExcluded).ToList();
        if (pinned.Count == 1)
        {
            return $"Per {source} fest auf {pinned[0].Label} gebunden ({pinned[0].AllowedProcessors} von {pinned[0].TotalProcessors} Threads).";
        }

        // When every die is excluded, pinned is empty and this message lists no dies.
        var parts = pinned.Select(b => $"{b.Label}: {b.AllowedProcessors}/{b.TotalProcessors}");
        return $"Per {source} eingeschränkt — {string.Join(", ", parts)}.";
    }
}
