/*
 * Immutable per-CCD reading of average and peak load, parking counts, and optional clock and
 * temperature values.
 */
namespace LedProjekt.Core.Cpu;

public sealed record CcdLoad(
    int CcdIndex,
    string Label,
    bool HasVCache,
    double AverageLoadPercent,
    double MaxLoadPercent,
    int ParkedProcessors,
    int TotalProcessors,
    double? MaxEffectiveMhz,
    double? TemperatureC)
{
    /// <summary>
    /// A CCD with zero processors never counts as fully parked.
    /// </summary>
    public bool IsFullyParked => TotalProcessors > 0 && ParkedProcessors == TotalProcessors;
}
