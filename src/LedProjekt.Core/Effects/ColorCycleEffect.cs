/*
 * Fills every LED with one colour that moves through the six-entry palette, blending linearly from
 * each entry to the next and wrapping from the last entry back to the first. One palette step
 * takes BasePeriodSeconds divided by the context speed, and master brightness is applied after the
 * blend.
 */
namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Steps through a fixed palette of saturated colours, linearly
    /// interpolating between neighbours so the transition looks smooth.
    /// Not HSV — straight RGB lerp between the palette entries.
    /// </summary>
    public sealed class ColorCycleEffect : IEffect
    {
        private const double BasePeriodSeconds = 4.0;

        private static readonly RgbColor[] Palette = new[]
        {
            new RgbColor(255, 0, 0),
            new RgbColor(0, 255, 0),
            new RgbColor(0, 0, 255),
            new RgbColor(255, 255, 0),
            new RgbColor(255, 0, 255),
            new RgbColor(0, 255, 255),
        };

        public string Id => "colorcycle";

        public string Name => "Farbzyklus";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            // A non-positive speed falls back to 1, which avoids dividing by zero or running the
            // cycle backwards.
            var speed = ctx.Speed <= 0 ? 1.0 : ctx.Speed;
            var period = BasePeriodSeconds / speed;
            var rawT = elapsed.TotalSeconds / period;
            var n = Palette.Length;
            // Wraps the step count into [0, n) with a floored modulo, which also stays
            // non-negative for negative elapsed time; e.g. 10 s at speed 1 gives rawT 2.5, so idx
            // 2 (blue), nextIdx 3 (yellow), frac 0.5.
            var wrapped = rawT - (Math.Floor(rawT / n) * n);
            var idx = (int)Math.Floor(wrapped) % n;
            var nextIdx = (idx + 1) % n;
            var frac = wrapped - Math.Floor(wrapped);
            var blended = ColorMath.Lerp(Palette[idx], Palette[nextIdx], frac);
            var scaled = ColorMath.Scale(blended, ctx.Brightness);
            for (var i = 0; i < ledCount; i++)
            {
                buffer[i] = scaled;
            }
        }
    }
}
