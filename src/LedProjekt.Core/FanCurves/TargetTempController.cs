namespace LedProjekt.Core.FanCurves
{
    using global::System;

    /// <summary>
    /// Asymmetric integrating controller that drives the fan duty
    /// cycle toward a user-chosen target temperature. The integration step
    /// is decoupled from the sensor's polling rate (5 s AMD GPU pace), so
    /// the duty cycle is treated as <b>stateful</b> — never recomputed
    /// from scratch every tick — and evolves continuously under fixed
    /// gains. The target only sets the <i>direction</i> of
    /// motion, not the motion rate itself.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Mapping error → instantaneous duty via a linear gain would, with
    /// a 5 s tick, produce 2-8 %/tick steps which read as spastic
    /// ramping. Instead this follows the standard PLC pattern for slow
    /// thermal systems: integrate the gain into an output that lives in
    /// the controller, then clamp it on every commit.
    /// </para>
    /// <para>
    /// The asymmetric design exploits the temperature mass of an AIO:
    /// cooling is fast (~0.7 °C/s observed from 65 to 55 °C), heating is
    /// slower. Two separate gains let us spin up aggressively when temp
    /// runs hot but spin down lazily to avoid the "ramping down" look.
    /// </para>
    /// </remarks>
    public sealed class TargetTempController
    {
        /// <summary>Aggressive but not pathological spin-up: 5 °C above
        /// target builds ~6 %/s.</summary>
        private const double GainUpPercentPerSecPerC = 1.2;

        /// <summary>Lazy spin-down: 5 °C below target costs ~2.5 %/s,
        /// keeping the fan in a quiet operating region as the
        /// temperature recovers.</summary>
        private const double GainDownPercentPerSecPerC = 0.5;

        /// <summary>No drift while we are inside this deadband around
        /// the target temperature. Prevents heat-soak error from
        /// dominating the output and lets the integrator settle.</summary>
        private const double DeadbandC = 0.8;

        /// <summary>Maximum error magnitude in the gain equation. Caps
        /// the rate of change so a hot spike does not
        /// drive 100 %/s (which would clip the AIO pump).</summary>
        private const double MaxErrorC = 10.0;

        /// <summary>Initial value used on the first evaluation of a
        /// fresh controller. 40 % is high enough to guarantee a strong
        /// cooling flow on first attach.</summary>
        private const double InitialOutputPercent = 40.0;

        /// <summary>
        /// NaN marks "not yet evaluated". The first Evaluate call seeds both fields, so a fresh
        /// instance reports NaN from CurrentOutput until then.
        /// </summary>
        private double _output = double.NaN;
        private double _smoothedTemp = double.NaN;

        /// <summary>Output value after the latest <see cref="Evaluate"/>.
        /// Exposed so the controller can surface it in status without
        /// re-running the algorithm.</summary>
        public double CurrentOutput => _output;

        /// <summary>
        /// Compute the next commanded duty value. Subsequent ticks
        /// integrate the same controller instance, so the instance
        /// must outlive a single tick. Do not share instances between
        /// independent fans.
        /// </summary>
        /// <param name="targetC">User-requested target temperature in
        ///     °C. A sibling property on <see cref="FanProfile"/>; the
        ///     caller is responsible for picking which sensor it
        ///     applies to.</param>
        /// <param name="tuning">Per-profile smoothing and clamps.</param>
        /// <param name="tempC">Latest raw temperature sample, in °C.
        ///     Positioned before the smoothing filter is applied.</param>
        /// <param name="dtSeconds">Wall-clock seconds since the previous
        ///     call. Clamped to <c>[0, 5]</c> seconds internally so a
        ///     missed dispatch never explodes the integrator.</param>
        /// <returns>Next commanded duty, percent, after clamping.</returns>
        public double Evaluate(double targetC, FanTuning tuning, double tempC, double dtSeconds)
        {
            ArgumentNullException.ThrowIfNull(tuning);
            // A negative dt becomes 0, which freezes both the filter and the integrator for that
            // tick. A 30 s gap counts as only 5 s.
            var dt = Math.Clamp(dtSeconds, 0.0, 5.0);

            // EWMA pre-filter: cheap single-pole filter that kills
            // single-tick noise spikes without delaying the real
            // temperature trend too much.
            if (double.IsNaN(_smoothedTemp))
            {
                // The first sample seeds the filter directly, so the filter does not drift up from
                // zero.
                _smoothedTemp = tempC;
            }
            else if (tuning.TempSmoothingSeconds <= 0)
            {
                _smoothedTemp = tempC;
            }
            else
            {
                // Single-pole response: with dt 1 s and a 3 s time constant, alpha = 1 − e^(−1/3)
                // ≈ 0.28, so about 28 % of the gap closes per tick. A dt of 0 gives alpha 0, which
                // leaves the filter unchanged.
                var alpha = 1.0 - Math.Exp(-dt / tuning.TempSmoothingSeconds);
                _smoothedTemp += alpha * (tempC - _smoothedTemp);
            }

            // Initialise output on first tick. We do *not* use
            // tuning.MinPercent here because the default tuning has
            // MinPercent = 0 and starting at 0 % means the fan does
            // not spin until the gain equation dictates a change
            // — defeating the controller's purpose at attach time.
            if (double.IsNaN(_output))
            {
                _output = InitialOutputPercent;
            }

            // Compute error. Positive when running hot (need to
            // accelerate), zero inside the deadband, negative when
            // running cool (let the fan ease back).
            var error = _smoothedTemp - targetC;

            // Within ±0.8 °C of the target, _output holds its value, but the floor and ceiling
            // clamp below still applies.
            if (Math.Abs(error) > DeadbandC)
            {
                // Clamping the error caps the integration rate at 12 %/s heating and 5 %/s
                // cooling. The gain is picked from the clamped error's sign. Example: 5 °C hot
                // over 1 s adds 6 %; 5 °C cool over 1 s removes 2.5 %.
                var clampedError = Math.Clamp(error, -MaxErrorC, MaxErrorC);
                var gain = clampedError > 0
                    ? GainUpPercentPerSecPerC
                    : GainDownPercentPerSecPerC;
                var delta = clampedError * gain * dt;
                // The output accumulates across calls, which is why one instance must be kept per
                // fan.
                _output += delta;
            }
            // Inside the deadband we stop integrating so the
            // heat-soak error does not leak into the command. The
            // clamp below still bounds whatever _output is
            // already at.

            // ZeroRpm escape hatch: only when the user opted in does
            // the controller command a literal zero — the
            // FanCurveEvaluator path applies the same magic for
            // consistency.
            var floor = tuning.ZeroRpmEnabled ? 0.0 : Math.Max(tuning.MinPercent, 15.0);
            // Math.Clamp throws when its minimum exceeds its maximum. Raising the ceiling to at
            // least the floor avoids that, so MaxPercent 10 with the 15 % floor pins the output at
            // 15.
            var ceiling = Math.Max(floor, tuning.MaxPercent);
            // Clamping writes back into _output, so the integrator cannot wind up beyond the
            // limits while the error persists.
            _output = Math.Clamp(_output, floor, ceiling);

            return _output;
        }
    }
}
