namespace LedProjekt.Core.FanCurves;

/// <param name="TempC">Temperature in °C</param>
/// <param name="FanPercent">Target fan speed percentage (0–100)</param>
public readonly record struct CurvePoint(double TempC, double FanPercent);

/// <summary>One calibration measurement point: fan duty cycle (%) and resulting RPM.</summary>
public sealed record CalibrationPoint(double DutyPercent, double Rpm);

/// <summary>
/// Calibration profile for a single fan. Maps the relationship
/// between duty cycle PWM (0–100%) and measured RPM.
/// </summary>
public sealed record FanCalibration
{
    /// <summary>
    /// Filled lazily by Cache on first lookup.
    /// </summary>
    private LookupCache _cache = null!;

    /// <summary>
    /// Creates a new calibration profile.
    /// </summary>
    /// <param name="Points">Calibration measurement points (duty % → RPM).</param>
    /// <param name="MinStartPercent">Minimum duty cycle that actually spins the fan.</param>
    /// <param name="MeasuredAt">Timestamp when this profile was created.</param>
    public FanCalibration(
        IReadOnlyList<CalibrationPoint> Points,
        double MinStartPercent,
        DateTimeOffset MeasuredAt)
    {
        this.Points = Points;
        this.MinStartPercent = MinStartPercent;
        this.MeasuredAt = MeasuredAt;
    }

    /// <summary>Calibration measurement points. Empty → no calibration data.</summary>
    public IReadOnlyList<CalibrationPoint> Points { get; init; }

    /// <summary>
    /// Minimum duty cycle percentage at which the fan was observed spinning.
    /// </summary>
    public double MinStartPercent { get; init; }

    /// <summary>Timestamp when this calibration profile was created.</summary>
    public DateTimeOffset MeasuredAt { get; init; }

    private LookupCache Cache
    {
        get
        {
            var cache = _cache;
            // The cache follows the list reference, not its contents. A `with` copy carries the
            // old _cache field, and a new Points reference forces a rebuild.
            if (cache is null || !ReferenceEquals(cache.Source, Points))
            {
                cache = LookupCache.Build(Points);
                _cache = cache;
            }

            return cache;
        }
    }

    private CalibrationPoint[] SortedPoints => Cache.Sorted;
    private CalibrationPoint[] SpinningPoints => Cache.Spinning;

    /// <summary>
    /// Written by hand so that _cache takes no part in equality. Points are compared with the
    /// list's own Equals, which is reference identity for arrays and List&lt;T&gt;.
    /// </summary>
    public bool Equals(FanCalibration? other)
        => ReferenceEquals(this, other)
           || (other is not null
               && EqualityComparer<IReadOnlyList<CalibrationPoint>>.Default.Equals(Points, other.Points)
               && MinStartPercent.Equals(other.MinStartPercent)
               && MeasuredAt.Equals(other.MeasuredAt));

    public override int GetHashCode() => HashCode.Combine(Points, MinStartPercent, MeasuredAt);

    /// <summary>
    /// No positional parameters are declared, so no Deconstruct is generated. This one keeps the
    /// (Points, MinStartPercent, MeasuredAt) shape.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<CalibrationPoint> Points,
        out double MinStartPercent,
        out DateTimeOffset MeasuredAt)
    {
        Points = this.Points;
        MinStartPercent = this.MinStartPercent;
        MeasuredAt = this.MeasuredAt;
    }

    /// <summary>Maximum measured RPM across all calibration points. Returns 0 if no data.</summary>
    public double MaxRpm
    {
        get
        {
            var sorted = SortedPoints;
            if (sorted.Length == 0)
                return 0;

            // Every point is scanned, because RPM need not rise with duty.
            var maxRpm = sorted[0].Rpm;
            for (int i = 1; i < sorted.Length; i++)
            {
                if (sorted[i].Rpm > maxRpm)
                    maxRpm = sorted[i].Rpm;
            }

            return maxRpm;
        }
    }

    /// <summary>
    /// True if calibration points exist and the fan reached a nonzero RPM during testing
    /// (indicating a working sensor and fan).
    /// </summary>
    public bool IsValid => MaxRpm > 0;

    /// <summary>Predicts RPM at the given duty cycle % by linear interpolation between measured points.</summary>
    public double RpmForDuty(double dutyPercent)
    {
        // This guard is needed because sorted[0] below needs at least one point.
        if (Points.Count == 0)
            return 0;

        var sorted = SortedPoints;
        if (dutyPercent <= sorted[0].DutyPercent)
            return sorted[0].Rpm;

        if (dutyPercent >= sorted[^1].DutyPercent)
            return sorted[^1].Rpm;

        for (int i = 1; i < sorted.Length; i++)
        {
            if (dutyPercent <= sorted[i].DutyPercent)
            {
                var a = sorted[i - 1];
                var b = sorted[i];
                // The earlier checks ensure a.DutyPercent < dutyPercent <= b.DutyPercent, so the
                // divisor is never zero, even with duplicate duties. Example: (40%, 800) and (60%,
                // 1200) give 1000 RPM at 50%.
                var t = (dutyPercent - a.DutyPercent) / (b.DutyPercent - a.DutyPercent);
                return a.Rpm + t * (b.Rpm - a.Rpm);
            }
        }

        return sorted[^1].Rpm;
    }

    /// <summary>
    /// Solves the inverse: returns the duty cycle % needed to achieve <paramref name="targetRpm"/>
    /// by linear interpolation between measured spinning points. Returns 0 if no data.
    /// </summary>
    public double DutyForRpm(double targetRpm)
    {
        if (Points.Count == 0)
            return 0;

        // Zero-RPM points are excluded, so the answer is never a duty measured as stalled.
        var spinning = SpinningPoints;
        if (spinning.Length == 0)
            return 0;

        // A target of 0 or below returns the lowest spinning duty, not 0.
        if (targetRpm <= spinning[0].Rpm)
            return spinning[0].DutyPercent;

        if (targetRpm >= spinning[^1].Rpm)
            return spinning[^1].DutyPercent;

        for (int i = 1; i < spinning.Length; i++)
        {
            if (targetRpm <= spinning[i].Rpm)
            {
                var a = spinning[i - 1];
                var b = spinning[i];

                var rpmDelta = b.Rpm - a.Rpm;
                // Spinning is ordered by duty, not RPM. A flat or falling segment returns its
                // lower duty.
                if (rpmDelta <= 0)
                    return a.DutyPercent;

                var t = (targetRpm - a.Rpm) / rpmDelta;
                return a.DutyPercent + t * (b.DutyPercent - a.DutyPercent);
            }
        }

        return spinning[^1].DutyPercent;
    }

    private sealed class LookupCache
    {
        private LookupCache(
            IReadOnlyList<CalibrationPoint> source,
            CalibrationPoint[] sorted,
            CalibrationPoint[] spinning)
        {
            Source = source;
            Sorted = sorted;
            Spinning = spinning;
        }

        public IReadOnlyList<CalibrationPoint> Source { get; }
        public CalibrationPoint[] Sorted { get; }
        public CalibrationPoint[] Spinning { get; }

        public static LookupCache Build(IReadOnlyList<CalibrationPoint> points)
        {
            // OrderBy is stable, so equal duties keep their input order.
            var sorted = points.OrderBy(p => p.DutyPercent).ToArray();
            return new LookupCache(points, sorted, Array.FindAll(sorted, p => p.Rpm > 0));
        }
    }
}
