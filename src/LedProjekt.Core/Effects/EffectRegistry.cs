namespace LedProjekt.Core.Effects
{
    using global::System;
    using global::System.Collections.Generic;

    /// <summary>
    /// Static lookup of all known effects. Order in <see cref="All"/> is the
    /// order the UI shows them in; Static first because it is the
    /// zero-config fallback.
    /// </summary>
    public static class EffectRegistry
    {
        /// <summary>
        /// The instances are shared by every caller, so effects must keep no per-device state. None
        /// of the effects shown has any fields.
        /// </summary>
        public static IReadOnlyList<IEffect> All { get; } = new IEffect[]
        {
            new StaticEffect(),
            new BreathingEffect(),
            new RainbowEffect(),
            new SpectrumEffect(),
            new ColorCycleEffect(),
            new ReactiveTempEffect(),
        };

        public static IEffect? Find(string? id)
        {
            // A null or empty id returns null; callers pick their own fallback.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            for (var i = 0; i < All.Count; i++)
            {
                // Matching ignores case, so "Rainbow" finds "rainbow". The first match in All
                // wins.
                if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return All[i];
                }
            }

            return null;
        }
    }
}
