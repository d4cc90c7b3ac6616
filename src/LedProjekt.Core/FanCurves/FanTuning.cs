namespace LedProjekt.Core.FanCurves
{
    using global::System;

    /// <summary>
    /// Per-profile tuning parameters that shape the controller's behaviour
    /// without being part of the control curve itself.
    /// </summary>
    /// <param name="TempHysteresisC">Temperature drop below which the
    ///     commanded duty may decrease. Prevents oscillation around a curve
    ///     knee.</param>
    /// <param name="TempSmoothingSeconds">Time constant (seconds) of the
    ///     EWMA filter applied to the sensor reading before evaluating the
    ///     curve.</param>
    /// <param name="RampUpPercentPerSecond">Maximum allowed increase of the
    ///     commanded duty per second. <c>0</c> disables the limit.</param>
    /// <param name="RampDownPercentPerSecond">Maximum allowed decrease of the
    ///     commanded duty per second. <c>0</c> disables the limit.</param>
    /// <param name="MinPercent">Lower bound applied after the rate limiter.</param>
    /// <param name="MaxPercent">Upper bound applied after the rate limiter.</param>
    /// <param name="ZeroRpmEnabled">When <c>true</c> and the curve evaluates
    ///     to &lt; 5 % duty, the commander emits 0 so the fan stops rotating.</param>
    /// <param name="SpinUpPercent">Minimum duty floor (percent, 0..100) applied
    ///     briefly after the fan transitioned from stopped to running. AIOs
    ///     require this "kick" because the motor + pump do not start reliably
    ///     at low PWM.</param>
    /// <param name="SpinUpSeconds">Duration (seconds, 0..10) of the spin-up
    ///     floor. During this window the controller raises the commanded duty
    ///     to <paramref name="SpinUpPercent"/> at minimum.</param>
    public sealed record FanTuning(
        double TempHysteresisC = 2.0,
        double TempSmoothingSeconds = 3.0,
        double RampUpPercentPerSecond = 0.0,
        double RampDownPercentPerSecond = 10.0,
        double MinPercent = 0.0,
        double MaxPercent = 100.0,
        bool ZeroRpmEnabled = false,
        double SpinUpPercent = 30.0,
        double SpinUpSeconds = 1.0)
    {
        /// <summary>
        /// All parameters take their declared defaults: 2 °C hysteresis, 3 s smoothing, no ramp-up
        /// limit and a 10 %/s ramp-down limit.
        /// </summary>
        public static FanTuning Default { get; } = new FanTuning();
        /// <summary>
        /// Silent tuning uses heavier smoothing and a 3 %/s ramp-down limit, so the fan slows
        /// gradually. SpinUpPercent and SpinUpSeconds keep their defaults.
        /// </summary>
        public static FanTuning Silent { get; } = new FanTuning(
            TempHysteresisC: 4.0,
            TempSmoothingSeconds: 10.0,
            RampUpPercentPerSecond: 0.0,
            RampDownPercentPerSecond: 3.0,
            MinPercent: 0.0,
            MaxPercent: 100.0,
            ZeroRpmEnabled: false);
        /// <summary>
        /// Performance tuning sets both ramp rates to 0, which disables both limits, and uses light
        /// 2 s smoothing so the duty follows temperature closely.
        /// </summary>
        public static FanTuning Performance { get; } = new FanTuning(
            TempHysteresisC: 1.0,
            TempSmoothingSeconds: 2.0,
            RampUpPercentPerSecond: 0.0,
            RampDownPercentPerSecond: 0.0,
            MinPercent: 0.0,
            MaxPercent: 100.0,
            ZeroRpmEnabled: false);

        /// <summary>
        /// Returns a copy with every field forced into its legal range. Persisted or user-entered
        /// values should pass through this method before use.
        /// </summary>
        public FanTuning Sanitized()
        {
            var min = Math.Clamp(MinPercent, 0, 100);
            var max = Math.Clamp(MaxPercent, 0, 100);
            // Inverted bounds are swapped rather than rejected. For example, Min 80 and Max 20
            // become 20..80, so a later Math.Clamp(x, min, max) cannot throw.
            if (max < min)
            {
                (min, max) = (max, min);
            }

            // Ranges: hysteresis 0..20 °C, smoothing 0..60 s, each ramp rate 0..1000 %/s, spin-up
            // 0..100 % held for 0..10 s. ZeroRpmEnabled is passed through unchanged.
            return new FanTuning(
                TempHysteresisC: Math.Clamp(TempHysteresisC, 0, 20),
                TempSmoothingSeconds: Math.Clamp(TempSmoothingSeconds, 0, 60),
                RampUpPercentPerSecond: Math.Clamp(RampUpPercentPerSecond, 0, 1000),
                RampDownPercentPerSecond: Math.Clamp(RampDownPercentPerSecond, 0, 1000),
                MinPercent: min,
                MaxPercent: max,
                ZeroRpmEnabled,
                SpinUpPercent: Math.Clamp(SpinUpPercent, 0, 100),
                SpinUpSeconds: Math.Clamp(SpinUpSeconds, 0, 10));
        }
    }
}
