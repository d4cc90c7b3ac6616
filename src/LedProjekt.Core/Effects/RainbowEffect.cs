namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Each LED is painted with a full-saturation hue; the hue angle
    /// advances with wall-clock seconds so the rainbow rotates smoothly.
    /// </summary>
    public sealed class RainbowEffect : IEffect
    {
        private const double BaseDegPerSecond = 360.0 / 10.0; // 36 deg/s baseline

        public string Id => "rainbow";

        public string Name => "Regenbogen";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            // The guard avoids computing 360/0 for an empty strip.
            if (ledCount <= 0)
            {
                return;
            }

            var speed = ctx.Speed <= 0 ? 1.0 : ctx.Speed;
            // At speed 1 the wheel turns 36°/s, one full rotation per 10 s. HsvToRgb wraps the
            // ever-growing angle.
            var offsetDeg = BaseDegPerSecond * speed * elapsed.TotalSeconds;
            // One full wheel is spread across the strip: with 12 LEDs, neighbouring LEDs differ by
            // 30°.
            var step = 360.0 / ledCount;
            for (var i = 0; i < ledCount; i++)
            {
                var hue = (i * step) + offsetDeg;
                buffer[i] = ColorMath.HsvToRgb(hue, 1.0, ctx.Brightness);
            }
        }
    }
}
