namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Smoothly fades the base colour in and out. The cosine wave is
    /// time-synchronous to wall-clock seconds so the cycle has the same
    /// duration across a resync (the host layer hides that).
    /// </summary>
    public sealed class BreathingEffect : IEffect
    {
        private const double BasePeriodSeconds = 2.5;

        public string Id => "breathing";

        public string Name => "Atmen";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            // A speed of 0 or below falls back to 1× so the period never divides by zero or runs
            // backwards. Speed 2 gives a 1.25 s period.
            var speed = ctx.Speed <= 0 ? 1.0 : ctx.Speed;
            var period = BasePeriodSeconds / speed;
            var cycle = (elapsed.TotalSeconds / period) * 2.0 * Math.PI;
            // The wave runs from 0 to 1. It is dark at elapsed 0 and full at half a period.
            var wave = 0.5 - 0.5 * Math.Cos(cycle);
            var color = ColorMath.Scale(ctx.BaseColor, wave * ctx.Brightness);
            for (var i = 0; i < ledCount; i++)
            {
                // The buffer must hold at least ledCount entries; Span indexing throws otherwise.
                buffer[i] = color;
            }
        }
    }
}
