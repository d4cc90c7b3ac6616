using System;
using System.Collections.Generic;
using System.Linq;

namespace LedProjekt.Core.Cpu;

/// <summary>
/// Die CPU-Topologie: wie viele Dies (Core Complex Dies, CCDs) es gibt, welche physischen Kerne
/// und logischen Prozessoren zu welchem Die gehören und welches Die das 3D-V-Cache trägt.
/// </summary>
public sealed record CpuTopology(
    string ProcessorName,
    IReadOnlyList<CcdInfo> Ccds,
    int BaseFrequencyMhz)
{
    /// <summary>Eine leere Topologie, falls sie nicht aufgelöst werden konnte.</summary>
    public static CpuTopology Unknown { get; } =
        new("Unbekannt", Array.Empty<CcdInfo>(), 0);

    /// <summary>True, wenn mindestens ein Die gefunden wurde.</summary>
    public bool IsKnown => Ccds.Count > 0;

    /// <summary>True bei einem Prozessor mit mehr als einem Die.</summary>
    public bool IsMultiDie => Ccds.Count > 1;

    /// <summary>True, wenn ein Die das 3D-V-Cache trägt — also ein X3D-Prozessor.</summary>
    public bool HasVCacheDie => Ccds.Any(c => c.HasVCache);

    /// <summary>Anzahl der logischen Prozessoren über alle Dies.</summary>
    public int LogicalProcessorCount => Ccds.Sum(c => c.LogicalProcessors.Count);

    /// <summary>True, wenn mehr als eine Prozessorgruppe belegt ist — mehr als 64 logische Prozessoren.</summary>
    public bool IsMultiGroup => Ccds
        .SelectMany(c => c.LogicalProcessors)
        .Select(p => p.Group)
        .Distinct()
        .Count() > 1;

    /// <summary>Das Die, zu dem ein logischer Prozessor gehört; null, wenn keines passt.</summary>
    public CcdInfo? FindDie(LogicalProcessor processor) =>
        Ccds.FirstOrDefault(c => c.LogicalProcessors.Contains(processor));
}
