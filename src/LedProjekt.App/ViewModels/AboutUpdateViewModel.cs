/*
 * Holds the update section's state: the constructor reads version, install mode and channel from
 * UpdateService, then exposes a check command and a restart command. Checking clears readiness and
 * progress, runs either a plain version check (portable) or a check with progress reporting
 * (installed), and sets UpdateReady when a version is found. Restart is enabled only when nothing
 * is running and both this model's and the service's UpdateReady are true; the IsBusy and
 * UpdateReady change handlers refresh both commands. Toggling EdgeChannel after construction
 * switches the service channel, clears readiness and passes new settings to the persist callback.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LedProjekt.App.Services;
using LedProjekt.App.Settings;

namespace LedProjekt.App.ViewModels;

/// <summary>
/// ViewModel der Update-Sektion im AboutUpdateView — hält Stand zwischen Tab-Wechseln,
/// damit der Progress-Balken nicht verschwindet wenn der Nutzer die Sektion
/// zwischendurch verlässt.
/// Network-Calls gehen über <see cref="UpdateService"/>, die Persistierung
/// des Kanals delegiert sie an einen Callback.
/// </summary>
public sealed partial class AboutUpdateViewModel : ObservableObject
{
    private readonly UpdateService _updates;
    private readonly Action<UpdatesSettings> _persist;
    /// <summary>
    /// Set last in the constructor so that assigning EdgeChannel there does not run the channel
    /// switch and persist call in OnEdgeChannelChanged.
    /// </summary>
    private readonly bool _initialized;

    /// <summary>Aktuelle App-Version (Anzeige-Header).</summary>
    [ObservableProperty] private string currentVersion = "0.0.0";

    /// <summary>False = Portable-Build, kein Auto-Update möglich.</summary>
    [ObservableProperty] private bool isInstalled;

    /// <summary>True = Edge/Beta-Kanal, False = Stable-Kanal.</summary>
    [ObservableProperty] private bool edgeChannel;
    [ObservableProperty] private string statusText = string.Empty;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int progress;
    [ObservableProperty] private bool updateReady;

    public bool IsPortable => !IsInstalled;

    public AboutUpdateViewModel(UpdateService updates, UpdatesSettings settings,
        Action<UpdatesSettings> persist)
    {
        _updates = updates;
        _persist = persist;
        CurrentVersion = updates.CurrentVersion;
        IsInstalled    = updates.IsInstalled;
        // Case-insensitive, so "Edge" or "EDGE" also select edge; any other value, including null,
        // means stable.
        EdgeChannel    = string.Equals(updates.Channel, "edge", StringComparison.OrdinalIgnoreCase);
        StatusText = updates.IsInstalled
            ? "Bereit."
            : "Portable-Variante — Updates manuell.";
        _initialized = true;
    }

    private bool NotBusy() => !IsBusy;
    /// <summary>
    /// Both flags must agree: after a channel switch the local flag is false, so Restart stays
    /// disabled even while the service still reports a ready update.
    /// </summary>
    private bool CanRestart() => !IsBusy && UpdateReady && _updates.UpdateReady;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task CheckAsync()
    {
        // Setting IsBusy first disables both commands, and clearing readiness keeps a stale update
        // from being restarted while a new check runs.
        IsBusy = true;
        UpdateReady = false;
        Progress = 0;
        try
        {
            // Portable-Build: nur Versionsprüfung ohne Fortschrittsanzeige.
            if (!IsInstalled)
            {
                // A null result means no newer version; ConfigureAwait(true) resumes on the UI
                // thread, so the property setters below run there.
                var manual = await _updates.CheckAsync(null).ConfigureAwait(true);
                StatusText = manual is null
                    ? "Du bist aktuell."
                    : $"Neue Version {manual} verfügbar — Portable bitte neu herunterladen.";
                // The finally block still runs, so IsBusy is cleared on this path too.
                return;
            }

            StatusText = "Suche nach Updates …";
            // Progress<int> created on the UI thread posts each report through that thread's
            // context, so the Progress property is updated there.
            var p = new Progress<int>(v => Progress = v);
            var version = await _updates.CheckAsync(p).ConfigureAwait(true);
            if (version is null)
            {
                StatusText = "Keine Updates — du bist aktuell.";
            }
            else
            {
                UpdateReady = true;
                StatusText = $"Update {version} bereit. Klick „Neustarten“.";
            }
        }
        catch (Exception ex) when (ex.Message.Contains("404", StringComparison.Ordinal))
        {
            StatusText = $"Im Kanal „{_updates.Channel}“ gibt es noch kein Release (404). "
                       + (EdgeChannel
                           ? "Bitte später erneut versuchen."
                           : "Edge/Beta aktivieren und erneut suchen.");
        }
        catch (Exception ex)
        {
            StatusText = $"Fehler: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private static void OpenDownloadPage() => UpdateService.OpenDownloadPage();

    /// <summary>
    /// Wendet das Update an und startet neu; schlägt das fehl, fragt
    /// App.ConfirmUpdateRetry, ob erneut versucht werden soll.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartAsync()
    {
        IsBusy = true;
        StatusText = "Hardware wird freigegeben …";
        try
        {
            // The loop repeats only when the user confirms a retry; every other path reaches the
            // break below.
            while (true)
            {
                try
                {
                    await _updates.ApplyAndRestartAsync().ConfigureAwait(true);
                    // If applying returns without ending the process, readiness mirrors the
                    // service again.
                    UpdateReady = _updates.UpdateReady;
                }
                catch (OperationCanceledException)
                {
                    StatusText = "Neustart abgebrochen.";
                }
                catch (Exception ex)
                {
                    StatusText = $"Update-Neustart fehlgeschlagen: {ex.Message}";
                    // Without an App instance there is no retry prompt, and the loop ends with the
                    // error text shown.
                    if (Application.Current is not App app) break;
                    if (app.ConfirmUpdateRetry(ex))
                    {
                        // Nutzer will es erneut versuchen: eine Runde erneut.
                        continue;
                    }
                    // Declining the retry shuts the application down.
                    app.Shutdown();
                }

                break;
            }
        }
        finally { IsBusy = false; }
    }

    partial void OnEdgeChannelChanged(bool value)
    {
        if (!_initialized) return;
        _updates.SetChannel(value ? "edge" : "stable");
        UpdateReady = false;
        // The new settings object carries only Channel; its other members keep their defaults.
        _persist(new UpdatesSettings { Channel = value ? "edge" : "stable" });
        StatusText = "Kanal gewechselt — jetzt „Nach Updates suchen“ klicken.";
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Commands only re-query CanExecute when notified, so busy changes must be pushed to both.
        CheckCommand.NotifyCanExecuteChanged();
        RestartCommand.NotifyCanExecuteChanged();
    }

    partial void OnUpdateReadyChanged(bool value) => RestartCommand.NotifyCanExecuteChanged();
}
