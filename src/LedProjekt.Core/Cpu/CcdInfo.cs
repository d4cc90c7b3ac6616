using System;
using System.Collections.Generic;

namespace LedProjekt.Core.Cpu;

/// <summary>
/// Ein Die (Core Complex Die, CCD): sein Index, die Größe seines L3-Caches, seine physischen Kerne
/// und logischen Prozessoren und ob es das 3D-V-Cache trägt.
/// </summary>
public sealed record CcdInfo(
    int Index,
    long L3CacheBytes,
    IReadOnlyList<PhysicalCore> Cores,
    IReadOnlyList<LogicalProcessor> LogicalProcessors,
    bool HasVCache)
{
    /// <summary>Der L3-Cache in Megabyte, gerundet.</summary>
    public int L3CacheMegabytes => (int)Math.Round(L3CacheBytes / 1048576.0);

    /// <summary>Die Anzeige des Dies, mit Hinweis auf das 3D-V-Cache, falls vorhanden.</summary>
    public string Label => HasVCache ? $"CCD{Index} · 3D V-Cache" : $"CCD{Index}";
}
