namespace LedProjekt.Core.FanCurves
{
    using global::System;
    using global::System.Collections.Generic;

    /// <summary>
    /// Immutable aggregate persisted as <c>fan-profiles.json</c>.
    /// </summary>
    /// <param name="Version">Schema version of the JSON file.</param>
    /// <param name="ControllerEnabled">Master on/off for the background
    ///     controller service. Off by default so existing users see no
    ///     behavioural change on upgrade.</param>
    /// <param name="TickIntervalMs">How often the controller recomputes
    ///     duty cycles. Default 1000 ms.</param>
    /// <param name="Profiles">Per-fan profiles keyed by <see
    /// cref="FanProfile.FanId"/>.</param>
    public sealed record FanProfileSet(
        int Version,
        bool ControllerEnabled,
        int TickIntervalMs,
        IReadOnlyDictionary<string, FanProfile> Profiles)
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Shared singleton: the controller is off, ticks every 1000 ms and there are no profiles.
        /// Its dictionary is exposed only as read-only, so it cannot be mutated through this
        /// record.
        /// </summary>
        public static FanProfileSet Empty { get; } = new FanProfileSet(
            Version: CurrentVersion,
            ControllerEnabled: false,
            TickIntervalMs: 1000,
            Profiles: new Dictionary<string, FanProfile>(StringComparer.Ordinal));

        /// <summary>
        /// Returns a copy with <paramref name="profile"/> inserted or
        /// replaced.
        /// </summary>
        public FanProfileSet WithProfile(FanProfile profile)
        {
            // Rejecting null here keeps a null key from reaching the dictionary indexer below.
            ArgumentNullException.ThrowIfNull(profile);
            // The copy keeps this instance unchanged, and it keeps ordinal (case-sensitive) fan-id
            // matching. Assigning through the indexer replaces any existing entry with the same
            // FanId rather than throwing.
            var next = new Dictionary<string, FanProfile>(Profiles, StringComparer.Ordinal)
            {
                [profile.FanId] = profile,
            };
            return this with { Profiles = next };
        }

        /// <summary>Returns a copy without the entry for <paramref name="fanId"/>.</summary>
        public FanProfileSet WithoutFan(string fanId)
        {
            // When the id is absent, the same instance is returned unchanged, so callers can
            // compare references to detect a no-op.
            if (!Profiles.ContainsKey(fanId))
            {
                return this;
            }

            var next = new Dictionary<string, FanProfile>(Profiles, StringComparer.Ordinal);
            next.Remove(fanId);
            return this with { Profiles = next };
        }

        /// <returns>Profile for <paramref name="fanId"/> or a fresh default if absent.</returns>
        public FanProfile GetOrDefault(string fanId)
        {
            // A missing fan yields a default profile, but the set is not modified. Call
            // WithProfile to persist it.
            return Profiles.TryGetValue(fanId, out var p) ? p : FanProfile.DefaultFor(fanId);
        }
    }
}
