using System;
using System.Threading;
using LedProjekt.App.Logging;
using LedProjekt.Core;
using LedProjekt.Core.Effects;
using NAudio.Wave;

namespace LedProjekt.App.FxControl;

/// <summary>
/// "Musik" kernel effect: NAudio WasapiLoopbackCapture reads the system mix output on a
/// WASAPI background thread; the loudness peak is fed through an asymmetric attack/decay envelope
/// and displayed as brightness of the base colour on all LEDs.
/// </summary>
public sealed class AudioPulseEffect : IHostedEffect
{
    /// <summary>Reference frame length (~30 fps) for the envelope decay.</summary>
    private const double FrameMs = 1000.0 / 30;

    private readonly Lock _gate = new();
    private WasapiLoopbackCapture? _capture;
    /// <summary>
    /// Raised by the WASAPI thread on attack and lowered by Tick on decay.
    /// </summary>
    private volatile float _level; // envelope state, 0..1
    /// <summary>
    /// The floor of 0.01 caps the adaptive gain. For example, an RMS of 0.005 reaches a target of
    /// 0.5 at most.
    /// </summary>
    private float _agcPeak = 0.05f; // running peak estimate for adaptive gain

    public string Id => "audio-pulse";
    public string Name => "Musik";

    /// <summary>
    /// A value of 0 means no Tick yet since start, so the first Tick applies no decay.
    /// </summary>
    private long _lastDecayTick;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Start failure (no endpoint in headless sessions) must not break pipeline startup.")]
    public void OnStarted()
    {
        using (_gate.EnterScope())
        {
            OnStopped();
            // The reset stops the first Tick from decaying over the whole stopped interval.
            Interlocked.Exchange(ref _lastDecayTick, 0);
            WasapiLoopbackCapture? capture = null;
            try
            {
                capture = new WasapiLoopbackCapture();
                capture.DataAvailable += OnDataAvailable;
                capture.StartRecording();
                // Assigned only after StartRecording succeeds, so a failed start leaves nothing
                // for OnStopped to tear down; the catch below releases that capture.
                _capture = capture;
                AppLogger.Info($"Musik-Effekt: Loopback-Capture läuft ({capture.WaveFormat.SampleRate} Hz, {capture.WaveFormat.Channels} ch).");
            }
            catch (Exception ex)
            {
                // No audio device / headless session — effect idles on the dimmed base colour.
                capture?.Dispose();
                _capture = null;
                AppLogger.Warn($"Musik-Effekt: Audio-Capture nicht verfügbar ({ex.Message}) — LEDs zeigen gedimmte Basisfarbe.");
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Teardown failure is logged; capture lifecycle must be idempotent.")]
    public void OnStopped()
    {
        using (_gate.EnterScope())
        {
            var capture = _capture;
            _capture = null;
            if (capture is null) return;
            try
            {
                // The handler is detached first so no further buffers raise the envelope during
                // teardown.
                capture.DataAvailable -= OnDataAvailable;
                capture.StopRecording();
                capture.Dispose();
            }
            catch (Exception ex) { AppLogger.Warn($"Musik-Effekt: Capture-Teardown: {ex.Message}"); }
            _level = 0f;
            AppLogger.Info("Musik-Effekt: Loopback-Capture gestoppt.");
        }
    }

    /// <summary>
    /// Decays the envelope by the elapsed time and fills all LEDs with the base colour,
    /// dimmed to between 8 % and 100 % according to the envelope and brightness.
    /// </summary>
    public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        long now = Environment.TickCount64;
        long last = Interlocked.Exchange(ref _lastDecayTick, now);
        if (last > 0 && now > last)
        {
            // Decay follows elapsed time, not the tick count. 33 ms scales by 0.92, 100 ms by
            // about 0.78, and the half-life is about 277 ms.
            _level *= (float)Math.Pow(0.92, (now - last) / FrameMs); // decay ~0.92 per frame
        }
        float level = _level;
        // Silence keeps an 8 % floor. A base channel of 200 at full brightness shows 16 at level 0
        // and 200 at level 1.
        double brightness = (0.08 + 0.92 * level) * Math.Clamp(ctx.Brightness, 0, 1);
        var color = new RgbColor(
            (byte)Math.Clamp(ctx.BaseColor.R * brightness, 0, 255),
            (byte)Math.Clamp(ctx.BaseColor.G * brightness, 0, 255),
            (byte)Math.Clamp(ctx.BaseColor.B * brightness, 0, 255));
        for (int i = 0; i < ledCount; i++) buffer[i] = color;
    }

    /// <summary>RMS of the captured float samples, normalised by a slowly decaying peak; raises the envelope on attack.</summary>
    private void OnDataAvailable(object sender, WaveInEventArgs e)
    {
        const int bytesPerFloat = 4;
        // This counts individual floats, not per-channel frames, so interleaved samples from all
        // channels feed one RMS.
        int floatCount = e.BytesRecorded / bytesPerFloat;
        if (floatCount == 0) return;
        double sum = 0;
        for (int i = 0; i < floatCount; i++)
        {
            float s = BitConverter.ToSingle(e.Buffer, i * bytesPerFloat);
            sum += s * s;
        }
        float rms = (float)Math.Sqrt(sum / floatCount);
        // The peak jumps up to any louder RMS at once and falls by 0.3 % per buffer. For example,
        // a peak of 0.2 with an RMS of 0.1 gives a target of 0.5.
        _agcPeak = Math.Max(Math.Max(rms, _agcPeak * 0.997f), 0.01f); // slow peak tracking
        float target = Math.Clamp(rms / _agcPeak, 0f, 1f);
        // This only raises the level. Falling is left to the time-based decay in Tick.
        if (target > _level) _level = target; // attack
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "Sealed type; OnStopped already disposes the capture by design.")]
    public void Dispose() => OnStopped();
}
