/*
 * Samples the primary monitor on a background task and shows its average colour on every LED.
 * OnStarted launches CaptureLoop, which about every 100 ms calls SampleScreenAverage and stores
 * the packed result in _currentRgb. Tick reads that field on the render side and scales it by
 * brightness. OnStopped and Dispose cancel the loop and wait briefly for it to finish. Both
 * lifecycle methods hold _gate, so a restart never leaves two capture tasks running.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.App.Logging;
using LedProjekt.Core;
using LedProjekt.Core.Effects;

namespace LedProjekt.App.FxControl;

/// <summary>
/// "Ambilight" kernel effect: samples the primary monitor (GDI StretchBlt at 48×27) on a
/// background task and displays its average colour on all LEDs.
/// Simplification for the first iteration: one averaged colour for the whole
/// strip (no top/bottom/sides zones).
/// </summary>
public sealed class AmbilightEffect : IHostedEffect
{
    /// <summary>Downscale target: 48×27 preserves the 16:9 aspect.</summary>
    private const int SampleWidth = 48;
    private const int SampleHeight = 27;

    /// <summary>Pause between two screen captures (10 Hz).</summary>
    private const int CaptureIntervalMs = 100;

    /// <summary>
    /// Recreated by each OnStarted; OnStopped cancels and disposes it, then sets the field to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _captureTask;
    /// <summary>
    /// Written only by the capture task and read by Tick on another thread, hence volatile. It
    /// stays 0 (black) until the first sample succeeds.
    /// </summary>
    private volatile int _currentRgb; // 0xRRGGBB of the latest captured average
    private readonly Lock _gate = new();

    public string Id => "ambilight";
    public string Name => "Ambilight";

    /// <summary>
    /// Sequential layout makes this match the native bitmap info header that GetDIBits fills.
    /// biSize is set from Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(nint hdcDest, int xDest, int yDest, int wDest, int hDest,
        nint hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, int rop);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint hbmp, uint startScan, uint scanLines,
        [Out] byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);

    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const int SRCCOPY = 0x00CC0020;
    private const int STRETCH_HALFTONE = 4;

    public void OnStarted()
    {
        using (_gate.EnterScope())
        {
            // Tears down any running capture first. The call re-enters _gate from the same thread,
            // so a second start replaces the loop instead of adding one.
            OnStopped();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // The token is captured as a local, so the loop keeps its own token even after
            // OnStopped nulls _cts.
            _captureTask = Task.Run(() => CaptureLoop(ct), ct);
            AppLogger.Info("Ambilight: Screen-Capture gestartet (Primärmonitor, 10 Hz).");
        }
    }

    public void OnStopped()
    {
        using (_gate.EnterScope())
        {
            // Fields are swapped to null before cancelling, so a second call returns at the null
            // check and stopping is idempotent.
            var cts = _cts; var task = _captureTask; _cts = null; _captureTask = null;
            if (cts is null) return;
            try { cts.Cancel(); } catch { /* ignore */ }
            // Waits at most one second. One pending capture plus the 100 ms delay normally fits,
            // and a wait that fails or times out is ignored.
            try { task?.Wait(TimeSpan.FromSeconds(1)); } catch { /* best effort */ }
            cts.Dispose();
            AppLogger.Info("Ambilight: Screen-Capture gestoppt.");
        }
    }

    /// <summary>Fills all LEDs with the latest captured average colour, scaled by brightness.</summary>
    public void Tick(int ledCount, TimeSpan elapsed, Span<RgbColor> buffer, EffectContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        int rgb = _currentRgb;
        // Unpacks 0xRRGGBB and scales each channel. For example, 0x804020 at brightness 0.5 gives
        // (64, 32, 16). The clamp caps results when brightness exceeds 1.
        var color = new RgbColor(
            (byte)Math.Clamp(((rgb >> 16) & 0xFF) * ctx.Brightness, 0, 255),
            (byte)Math.Clamp(((rgb >> 8) & 0xFF) * ctx.Brightness, 0, 255),
            (byte)Math.Clamp((rgb & 0xFF) * ctx.Brightness, 0, 255));
        // Writes only the first ledCount entries, so the buffer must hold at least that many.
        for (int i = 0; i < ledCount; i++) buffer[i] = color;
    }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Transient capture failures keep the last colour and are logged once.")]
    private void CaptureLoop(CancellationToken ct)
    {
        // Counts consecutive failures, so only the first failure of a run is logged. A success
        // resets the counter, and the next outage logs again.
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _currentRgb = SampleScreenAverage();
                failures = 0;
            }
            catch (Exception ex)
            {
                if (++failures == 1)
                    AppLogger.Warn($"Ambilight: Capture fehlgeschlagen ({ex.Message}) — weiter mit letztem Wert.");
            }
            try
            {
                // Cancellation ends the wait with OperationCanceledException, which breaks the
                // loop at once instead of sleeping out the interval.
                Task.Delay(CaptureIntervalMs, ct).Wait(ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private static int SampleScreenAverage()
    {
        // The StretchBlt source covers the full primary screen at this size, starting at the
        // origin.
        int sw = GetSystemMetrics(SM_CXSCREEN), sh = GetSystemMetrics(SM_CYSCREEN);
        if (sw <= 0 || sh <= 0) throw new InvalidOperationException("Bildschirmgröße nicht lesbar.");
        nint screenDc = GetDC(nint.Zero);
        if (screenDc == nint.Zero) throw new InvalidOperationException("GetDC fehlgeschlagen.");
        nint mem = nint.Zero, bmp = nint.Zero;
        try
        {
            mem = CreateCompatibleDC(screenDc);
            bmp = CreateCompatibleBitmap(screenDc, SampleWidth, SampleHeight);
            var old = SelectObject(mem, bmp);
            // Halftone mode averages source pixels while shrinking, so the 48×27 result reflects
            // the whole screen rather than scattered single pixels.
            SetStretchBltMode(mem, STRETCH_HALFTONE);
            if (!StretchBlt(mem, 0, 0, SampleWidth, SampleHeight, screenDc, 0, 0, sw, sh, SRCCOPY))
                throw new InvalidOperationException("StretchBlt fehlgeschlagen.");
            // Deselects the bitmap before GetDIBits, which reads a bitmap that is not selected
            // into a device context.
            SelectObject(mem, old);
            var bmi = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = SampleWidth,
                biHeight = -SampleHeight, // top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0, // BI_RGB
            };
            // 48 × 27 pixels at 4 bytes each gives 5184 bytes, i.e. 1296 pixels.
            var pixels = new byte[SampleWidth * SampleHeight * 4];
            if (GetDIBits(mem, bmp, 0, (uint)SampleHeight, pixels, ref bmi, 0) == 0)
                throw new InvalidOperationException("GetDIBits fehlgeschlagen.");
            long rs = 0, gs = 0, bs = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // 32-bit BI_RGB rows store bytes as blue, green, red, then an unused byte, so the
                // index offsets swap R and B.
                bs += pixels[i]; gs += pixels[i + 1]; rs += pixels[i + 2];
            }
            int n = pixels.Length / 4;
            // Integer division truncates each channel mean, which is then packed as 0xRRGGBB. For
            // example, red sums of 129600 over 1296 pixels give 100.
            return (int)((rs / n) << 16 | (gs / n) << 8 | (bs / n));
        }
        finally
        {
            // The memory DC goes first: a failed StretchBlt leaves the bitmap selected in it, and a
            // selected bitmap cannot be deleted.
            if (mem != nint.Zero) DeleteDC(mem);
            if (bmp != nint.Zero) DeleteObject(bmp);
            ReleaseDC(nint.Zero, screenDc);
        }
    }

    [SuppressMessage("Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "Sealed type; OnStopped already disposes the CTS by design.")]
    public void Dispose() => OnStopped();
}
