using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using LedProjekt.App.Logging;

namespace LedProjekt.App;

/// <summary>
/// Erkennt einen laufenden OpenRGB-Server und spawnt bei Bedarf den
/// mitgelieferten OpenRGB.exe. Außerdem können laufende OpenRGB-Server
/// vor einem Update-Neustart beendet werden.
/// </summary>
public static class OpenRgbBootstrap
{
    public const string Host = "127.0.0.1";
    public const int Port = 6742;

    /// <summary>Liefert true wenn ein OpenRGB-Server bereits auf 127.0.0.1:6742 lauscht.</summary>
    public static bool IsServerResponding(int timeoutMs = 250)
    {
        try
        {
            using var tcp = new TcpClient();
            var ar = tcp.BeginConnect(Host, Port, null, null);
            // On timeout the TcpClient is disposed, abandoning the pending connect.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
            // A refused connection throws in EndConnect and counts as not responding.
            try { tcp.EndConnect(ar); return tcp.Connected; }
            catch { return false; }
        }
        catch { return false; }
    }

    /// <summary>
    /// Findet den mitgelieferten OpenRGB.exe: zuerst <c>openrgb/OpenRGB.exe</c> im
    /// Base-Dir, danach <c>installer/openrgb-portable/OpenRGB.exe</c> relativ zum
    /// Source-Tree.
    /// </summary>
    public static string? FindBundledExe()
    {
        var baseDir = AppContext.BaseDirectory;

        var candidates = new[]
        {
            // Base-Dir-bundled Pfad.
            Path.Combine(baseDir, "openrgb", "OpenRGB.exe"),
            // Source-Tree (Repo-Layout: LedProjekt/installer/openrgb-portable/).
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "installer", "openrgb-portable", "OpenRGB.exe"),
            // Eine Ebene tiefer: src/installer/openrgb-portable/.
            Path.Combine(baseDir, "..", "..", "..", "..", "installer", "openrgb-portable", "OpenRGB.exe"),
        };

        foreach (var c in candidates)
        {
            // Resolves the ".." segments so the returned path is absolute.
            var full = Path.GetFullPath(c);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    private static DateTime _lastSpawnIssuedAtUtc = DateTime.MinValue;
    private static readonly TimeSpan SpawnSettleWindow = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Falls kein OpenRGB-Server läuft, wird der gebundelte installer-Server
    /// als Hintergrund-Process spawnt. Wird ein externes OpenRGB (z.B. QuickSync-Modus)
    /// bereits gefunden, lassen wir es unberührt.
    ///
    /// Anti-Doppelstart-Guard: falls vor weniger als <see cref="SpawnSettleWindow"/>
    /// bereits ein Spawn ausgelöst wurde (z.B. durch Settings→Disconnect→Connect),
    /// wird ein zweiter Spawn übersprungen und auf den laufenden Server gewartet —
    /// sonst entsteht ein zweiter winziger OpenRGB.exe, der Port 6742 belegt und
    /// disconnects+restarts triggert.
    /// </summary>
    public static bool TrySpawnIfMissing()
    {
        if (IsServerResponding(250))
        {
            AppLogger.Info("OpenRGB-Server already responding — skip auto-spawn.");
            return true;
        }

        // _lastSpawnIssuedAtUtc starts at MinValue, so the first call never hits this guard.
        var sinceLast = DateTime.UtcNow - _lastSpawnIssuedAtUtc;
        if (sinceLast < SpawnSettleWindow)
        {
            AppLogger.Info("OpenRGB-Server spawn recently issued (" + sinceLast.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s ago) — waiting for it to bind.");
            // Nothing is spawned here; true only means a server is expected to bind soon.
            return true; // server is booting, provider's reconnect loop will catch it
        }

        var exe = FindBundledExe();
        if (exe is null)
        {
            AppLogger.Warn("OpenRGB.exe not found in installer/openrgb-portable — auto-spawn skipped.");
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--server --server-port 6742 --noautoconnect",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized,
            };
            // Disposing releases only the process handle; the spawned server keeps running.
            using var p = Process.Start(psi);
            // Stamped only after Start succeeded, so a failed spawn does not block retries.
            _lastSpawnIssuedAtUtc = DateTime.UtcNow;
            AppLogger.Info($"OpenRGB-Server spawned from {exe} (PID={p?.Id.ToString(CultureInfo.InvariantCulture) ?? "n/a"}).");
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("OpenRGB auto-spawn failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Beendet ALLE laufenden openrgb.exe-Prozesse — auch die im Headless/
    /// QuickSync-Modus gestarteten Server. Wichtig vor Update-Restart:
    /// sonst haelt der alte OpenRGB-Server Port 6742 belegt und der neue
    /// Auralis-Prozess kann nicht als alleiniger Owner binden.
    /// </summary>
    public static void KillRunningServers()
    {
        // Matches every process named OpenRGB, including servers this app did not spawn.
        foreach (var p in Process.GetProcessesByName("OpenRGB"))
        {
            int id = -1;
            try
            {
                id = p.Id;
                p.Kill(entireProcessTree: true);
                // Waits at most 2 s per process and moves on even if it is still running.
                p.WaitForExit(milliseconds: 2_000);
                AppLogger.Info($"OpenRGB server (PID={id}) terminated for restart.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Could not terminate OpenRGB PID {id}: {ex.Message}");
            }
            finally { p.Dispose(); }
        }

        // Clears the settle window so the next TrySpawnIfMissing may spawn immediately.
        _lastSpawnIssuedAtUtc = DateTime.MinValue;
    }
}
