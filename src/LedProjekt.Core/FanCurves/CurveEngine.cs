/*
 * Maps a temperature to a fan percentage by linear interpolation over the curve's points, taken in
 * the order given without sorting, holding the end values outside their range and clamping to
 * 0–100.
 */
namespace LedProjekt.Core.FanCurves;

public static class CurveEngine
{
    public static double Sample(FanCurve curve, double tempC)
    {
        ArgumentNullException.ThrowIfNull(curve);

        var points = curve.Points;
        if (points.Count == 0)
            return 0.0;

        // Example with points (40,25) and (65,28): 30 °C gives 25, and 50 °C gives 25 + 3 × 10/25
        // = 26.2.
        var rawPercent = points[0].TempC >= tempC
            ? points[0].FanPercent
            : tempC >= points[^1].TempC
                ? points[^1].FanPercent
                : InterpolateBetweenPoints(points, tempC);

        return Math.Clamp(rawPercent, 0.0, 100.0);
    }

    private static double InterpolateBetweenPoints(IReadOnlyList<CurvePoint> points, double tempC)
    {
        for (int i = 0; i < points.Count - 1; i++)
        {
            var current = points[i];
            var next = points[i + 1];

            if (!(tempC >= current.TempC && tempC <= next.TempC))
                continue;

            // Two points at the same temperature give a vertical step, so the later point's
            // percent is used instead of dividing by zero.
            if (next.TempC == current.TempC)
                return next.FanPercent;

            var ratio = (tempC - current.TempC) / (next.TempC - current.TempC);
            return current.FanPercent + (next.FanPercent - current.FanPercent) * ratio;
        }

        // Reached only when no adjacent pair brackets tempC, as with points out of temperature
        // order.
        return points[^1].FanPercent;
    }
}
