namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Runtime settings a device effect needs on every tick. A record so the
    /// host layer (LedController) can pass one immutable snapshot per frame
    /// without caring about which fields actually change.
    /// </summary>
    public sealed record EffectContext(
        RgbColor BaseColor,
        double Speed,
        double Brightness,
        double? TempC)
    {
        /// <summary>
        /// The default is white at full speed and brightness. A TempC of null makes the reactive
        /// effect assume 50 °C.
        /// </summary>
        public static EffectContext Default { get; } = new(
            BaseColor: RgbColor.White,
            Speed: 1.0,
            Brightness: 1.0,
            TempC: null);
    }
}
