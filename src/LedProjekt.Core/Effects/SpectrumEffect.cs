namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Rotates the whole hue wheel every <see cref="BaseCycleSeconds"/> and
    /// paints the entire strip in the current hue. Unlike rainbow, all LEDs
    /// share one hue per frame so the whole AIO glows one colour at a time.
    /// </summary>
    public sealed class SpectrumEffect : IEffect
    {
        private const double BaseCycleSeconds = 8.0;

        public string Id => "spectrum";

        public string Name => "Spektrum-Zyklus";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            var speed = ctx.Speed <= 0 ? 1.0 : ctx.Speed;
            var period = BaseCycleSeconds / speed;
            // The hue grows without bound and HsvToRgb wraps it. At speed 1, elapsed 10 s gives
            // 450°, which is shown as 90°.
            var hue = (elapsed.TotalSeconds / period) * 360.0;
            var color = ColorMath.HsvToRgb(hue, 1.0, ctx.Brightness);
            for (var i = 0; i < ledCount; i++)
            {
                buffer[i] = color;
            }
        }
    }
}
