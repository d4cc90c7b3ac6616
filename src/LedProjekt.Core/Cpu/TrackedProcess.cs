using System;

namespace LedProjekt.Core.Cpu;

/// <summary>
/// Ein Prozess mit dem Zeitpunkt, zu dem er zuletzt im Vordergrund war.
/// </summary>
public sealed record TrackedProcess(ForegroundProcessInfo Process, DateTimeOffset LastSeen)
{
    /// <summary>Sekunden seit dem letzten Auftreten, relativ zu now (nie negativ).</summary>
    public double AgeSeconds(DateTimeOffset now) => Math.Max(0, (now - LastSeen).TotalSeconds);
}
