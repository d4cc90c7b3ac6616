namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Constant solid colour. <c>Tick</c> just paints every LED with the base
    /// colour scaled by the master brightness.
    /// </summary>
    public sealed class StaticEffect : IEffect
    {
        public string Id => "static";

        public string Name => "Statisch";

        public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
        {
            ArgumentNullException.ThrowIfNull(ctx);
            // Elapsed time and speed are ignored, so each frame is identical until the context
            // changes.
            var color = ColorMath.Scale(ctx.BaseColor, ctx.Brightness);
            for (var i = 0; i < ledCount; i++)
            {
                buffer[i] = color;
            }
        }
    }
}
