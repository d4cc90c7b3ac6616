/*
 * Restarts the running WPF app with administrator rights by launching the same executable through
 * a UAC "runas" request, and coordinates with the new process through two named manual-reset
 * events. The child gets the parent's process id and the event name on its command line. The
 * parent waits up to 30 seconds for the ".Ready" event, lets the App prepare, sets the handoff
 * event and shuts down. A refused prompt, a timeout or any error leaves the current instance
 * running and returns false.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace LedProjekt.App;

public static class AdminHelper
{
    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to read the identity counts as not elevated, so the caller will offer a
            // restart.
            return false;
        }
    }

    public static async Task<bool> RestartAsAdminAsync()
    {
        if (IsRunningAsAdmin())
            return false;

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            LedProjekt.App.Logging.AppLogger.Error("RestartAsAdmin: cannot determine current executable path.");
            return false;
        }

        try
        {
            // A fresh GUID keeps the event names unique to this attempt, and "Local\" limits them
            // to the current session.
            var handoffName = $@"Local\Auralis.Restart.{Guid.NewGuid():N}";
            using var handoff = new EventWaitHandle(false, EventResetMode.ManualReset, handoffName);
            using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, handoffName + ".Ready");
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"--wait-for-parent {Environment.ProcessId} --handoff {handoffName}",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            };

            using var proc = Process.Start(psi);
            if (proc is null)
                return false;

            var app = Application.Current as App;
            app?.BeginRestartHandoff();
            try
            {
                // The wait runs on the thread pool so the UI thread is not blocked, and
                // ConfigureAwait(true) resumes on the UI thread for MessageBox and Shutdown.
                var acknowledged = await Task.Run(() => ready.WaitOne(TimeSpan.FromSeconds(30)))
                    .ConfigureAwait(true);
                if (!acknowledged)
                {
                    LedProjekt.App.Logging.AppLogger.Error("Admin-Neustart: der erhöhte Prozess hat die Übergabe nicht bestätigt.");
                    MessageBox.Show(
                        "Der Administrator-Neustart konnte nicht vorbereitet werden. Auralis läuft unverändert weiter.",
                        "Auralis — Administrator-Neustart",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                if (app is not null)
                    await app.PrepareForRestartAsync().ConfigureAwait(true);

                // The handoff event is set only after preparation finishes.
                handoff.Set();
                Application.Current.Shutdown();
                return true;
            }
            finally
            {
                // This runs on every exit after BeginRestartHandoff, including success, timeout
                // and exceptions.
                app?.CancelUnpreparedRestart();
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            LedProjekt.App.Logging.AppLogger.Info("Admin-Neustart abgebrochen (UAC verweigert).");
        }
        catch (Exception ex)
        {
            LedProjekt.App.Logging.AppLogger.Error($"RestartAsAdmin failed: {ex.Message}", ex);
        }

        return false;
    }
}
