namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Maps the current CPU temperature onto a hue on the colour wheel —
    /// cool = cyan, hot = red — and applies it to every LED. The colour
    /// is produced by <see cref="ColorMath"/>; the thresholds below
    /// decide the extremes.
    /// </summary>
    public sealed class ReactiveTempEffect : IEffect
    {
        public const double ColdTempC = 30.0;
        public const double HotTempC = 85.0;

        private const double ColdHueDeg = 180.0; // cyan
        private const double HotHueDeg = 0.0;    // red

        public string Id => "reactive-temp";

        public string Name => "Temperatur-Reaktiv";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            // Without a reading the effect shows a fixed mid colour: 50 °C gives norm ≈ 0.36,
            // about hue 115°.
            var t = ctx.TempC ?? 50.0;
            // Readings are clamped to the 30–85 °C range, so anything colder stays cyan and
            // anything hotter stays red. For example, 57.5 °C maps to hue 90°.
            var norm = Math.Clamp((t - ColdTempC) / (HotTempC - ColdTempC), 0.0, 1.0);
            var hue = ColdHueDeg + ((HotHueDeg - ColdHueDeg) * norm);
            // Brightness is passed as the HSV value, which HsvToRgb clamps to 0..1, so Scale is
            // not needed here.
            var color = ColorMath.HsvToRgb(hue, 1.0, ctx.Brightness);
            for (var i = 0; i < ledCount; i++)
            {
                buffer[i] = color;
            }
        }
    }
}
