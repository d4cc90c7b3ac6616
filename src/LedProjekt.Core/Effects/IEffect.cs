namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>A software LED effect that paints one frame per tick.</summary>
    public interface IEffect
    {
        string Id { get; }

        string Name { get; }

        void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx);
    }
}
