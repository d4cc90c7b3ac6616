/*
 * Holds one capture: its time, per-CCD loads, per-processor samples, the CCD judged active with
 * its reason, and optional process details.
 */
namespace LedProjekt.Core.Cpu;

public sealed record CcdSnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyList<CcdLoad> Ccds,
    IReadOnlyList<ProcessorSample> Processors,
    CcdActivity Activity,
    ForegroundProcessInfo? Foreground,
    TrackedProcess? Recent)
{
    /// <summary>
    /// Shown before the first measurement, with the earliest timestamp, empty lists and no active
    /// CCD.
    /// </summary>
    public static CcdSnapshot Empty { get; } = new(
        DateTimeOffset.MinValue,
        Array.Empty<CcdLoad>(),
        Array.Empty<ProcessorSample>(),
        new CcdActivity(null, "Noch keine Messung."),
        null,
        null);
}

public sealed record CcdActivity(int? CcdIndex, string Reason);
