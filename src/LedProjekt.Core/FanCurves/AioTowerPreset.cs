namespace LedProjekt.Core.FanCurves;

/// <summary>
/// Recommended fan curve and control tuning for a role within a liquid cooler (AIO) or a
/// plain fan tower. Acoustically and thermally appropriate defaults so new users need not
/// experiment manually.
/// </summary>
public static class AioTowerPreset
{
    /// <summary>
    /// Classifies a fan by its ID and label into Pump/Radiator/Case based on substrings.
    /// <c>PUMP</c> and <c>AIO</c> indicate the pump; <c>CPU</c> generally indicates the
    /// radiator fan. Anything else is treated as a case fan.
    /// </summary>
    public static AioFanRole Classify(string idAndLabel)
    {
        ArgumentNullException.ThrowIfNull(idAndLabel);

        // Pump tokens are checked before "cpu", so a label containing both, such as "CPU AIO",
        // classifies as Pump. Matching is by substring, so a token inside a longer word also
        // counts.
        if (ContainsAny(idAndLabel, "pump", "aio", "wakü", "waku", "wapu"))
            return AioFanRole.Pump;

        if (ContainsAny(idAndLabel, "cpu"))
            return AioFanRole.Radiator;

        // Any label without a pump token or "cpu" falls through to Case, including an empty
        // string.
        return AioFanRole.Case;
    }

    /// <summary>
    /// Recommended curve for <paramref name="role"/>. Pump: nearly flat, noticeably
    /// elevated only at high load — a pump running too slowly risks cavitation, which is
    /// the real (and noisy) failure mode of AIOs. Radiator/Case: progressively more
    /// throughput as temp rises, so the tower covers the available power reserve on
    /// demand.
    /// </summary>
    public static FanCurve CurveFor(AioFanRole role) => role switch
    {
        AioFanRole.Pump => PumpCurve,
        AioFanRole.Radiator => RadiatorCurve,
        AioFanRole.Case => CaseCurve,
        _ => CaseCurve
    };

    /// <summary>
    /// Recommended control tuning for <paramref name="role"/>. The pump gets hard
    /// tuning — no duty cycling (a stopped pump thermally bottlenecks the CPU), a
    /// minimum floor of 25% — the fans a softer variant based on the silent tuning.
    /// </summary>
    public static FanTuning TuningFor(AioFanRole role) => role switch
    {
        AioFanRole.Pump => PumpTuning,
        AioFanRole.Radiator => RadiatorTuning,
        AioFanRole.Case => CaseTuning,
        _ => CaseTuning
    };

    private static bool ContainsAny(string haystack, params string[] needles)
        => needles.Any(n => haystack.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The 25% at 40 °C matches PumpTuning's MinPercent of 25. Between 65 and 75 °C the output
    /// almost doubles, from 28 to 55.
    /// </summary>
    private static FanCurve PumpCurve { get; } = new(
    [
        new CurvePoint(40, 25),
        new CurvePoint(65, 28),
        new CurvePoint(75, 55),
        new CurvePoint(88, 100)
    ], HysteresisPercent: 3);

    private static FanCurve RadiatorCurve { get; } = new(
    [
        new CurvePoint(45, 18),
        new CurvePoint(60, 28),
        new CurvePoint(75, 45),
        new CurvePoint(85, 70),
        new CurvePoint(92, 100)
    ], HysteresisPercent: 3);

    private static FanCurve CaseCurve { get; } = new(
    [
        new CurvePoint(45, 20),
        new CurvePoint(62, 32),
        new CurvePoint(75, 50),
        new CurvePoint(85, 72),
        new CurvePoint(92, 100)
    ], HysteresisPercent: 3);

    private static FanTuning PumpTuning { get; } = new(
        TempHysteresisC: 10,
        TempSmoothingSeconds: 3, MinPercent: 25, MaxPercent: 100,
        ZeroRpmEnabled: false);

    /// <summary>
    /// `with` copies every Silent setting and changes only the floor: 15% for radiator fans, 12%
    /// for case fans.
    /// </summary>
    private static FanTuning RadiatorTuning { get; } = FanTuning.Silent with { MinPercent = 15 };

    private static FanTuning CaseTuning { get; } = FanTuning.Silent with { MinPercent = 12 };
}
