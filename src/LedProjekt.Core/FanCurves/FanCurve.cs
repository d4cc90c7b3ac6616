/*
 * Describes a fan curve as an ordered list of curve points with a hysteresis percentage that
 * defaults to 3.0. It provides three shared presets, Default, Silent and Performance, which all
 * keep that default hysteresis.
 */
namespace LedProjekt.Core.FanCurves;

public sealed record FanCurve(IReadOnlyList<CurvePoint> Points, double HysteresisPercent = 3.0)
{
    public static FanCurve Default { get; } = new(new[]
    {
        new CurvePoint(20, 20),
        new CurvePoint(40, 30),
        new CurvePoint(60, 50),
        new CurvePoint(75, 80),
        new CurvePoint(85, 100)
    });

    public static FanCurve Silent { get; } = new(new[]
    {
        new CurvePoint(50, 20),
        new CurvePoint(65, 32),
        new CurvePoint(80, 55),
        new CurvePoint(90, 100)
    });

    public static FanCurve Performance { get; } = new(new[]
    {
        new CurvePoint(20, 40),
        new CurvePoint(50, 60),
        new CurvePoint(70, 90),
        new CurvePoint(80, 100)
    });
}
