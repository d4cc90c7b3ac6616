using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LedProjekt.App.Api;
using LedProjekt.App.FanControl;
using LedProjekt.App.FxControl;
using LedProjekt.App.HomeAssistant;
using LedProjekt.App.Logging;
using LedProjekt.App.Services;
using LedProjekt.App.Settings;
using LedProjekt.App.Themes;
using LedProjekt.Hardware.Cpu;
using LedProjekt.Hardware.Discovery;
using LedProjekt.Hardware.Lhm;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App;

/// <summary>
/// Entry point. Spawnt den embedded OpenRGB-Server falls nötig, initialisiert
/// Hardware-Provider und Capability-Map, öffnet das Main-Window.
/// </summary>
public partial class App : Application, IDisposable
{
    private static Mutex? _singleInstanceMutex;

    private LedProjekt.Hardware.Lhm.LhmComputerHost? _lhmHost;
    private LedProjekt.Hardware.Providers.OpenRgbLedProvider? _openRgb;
    private Hardware.Providers.AsusAuraDirectLedProvider? _auraDirect;
    private FanController? _fanController;
    private LedProjekt.App.FxControl.EffectRunner? _effectRunner;
    private LedProjekt.Hardware.Cpu.CcdMonitor? _ccdMonitor;
    private ApiServer? _apiServer;
    private HomeAssistantBridge? _haBridge;
    private LedProjekt.App.ViewModels.MainViewModel? _mainVm;
    private bool _disposed;
    private ShutdownCoordinator? _shutdownCoordinator;
    private Task? _shutdownPreparationTask;
    private bool _restartRequested;
    private bool _closeRequested;
    private bool _forcedExit;

    [STAThread]
    private static void Main(string[] args)
    {
        // Must run first because Velopack handles its install and update hooks here and may end
        // the process.
        Velopack.VelopackApp.Build().Run();
        // Restart handoff. The child signals "{name}.Ready", waits for the parent process to end,
        // and then starts only if the parent set the handoff event. Any other arguments skip this
        // block.
        if (args is ["--wait-for-parent", var parentIdText, "--handoff", var handoffName])
        {
            // An unparsable id or our own id would make the wait below meaningless or endless, so
            // the process ends.
            if (!int.TryParse(parentIdText, out var parentId) || parentId == Environment.ProcessId)
            {
                return;
            }

            try
            {
                using var handoff = EventWaitHandle.OpenExisting(handoffName);
                using var parentReady = EventWaitHandle.OpenExisting($"{handoffName}.Ready");
                // Set before waiting so the parent knows both handles were opened and may exit.
                parentReady.Set();
                try
                {
                    using var parent = Process.GetProcessById(parentId);
                    parent.WaitForExit();
                }
                catch (ArgumentException)
                {
                    // Parent process has already exited.
                }

                // A zero timeout only reads the event state. An unset event means the parent
                // exited without handing off, so this process ends.
                if (!handoff.WaitOne(0)) return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No handoff event exists, so no parent is handing over; end quietly.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
        }

        // Created only after a handoff child has waited for its parent to exit, so the parent's
        // mutex is already released by then. A second normal instance returns here without
        // starting.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, "Auralis.SingleInstance", out bool createdNew);
        if (!createdNew) return;

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            try { _singleInstanceMutex.ReleaseMutex(); }
            catch (ApplicationException) { /* Process was terminated hard. */ }
            _singleInstanceMutex.Dispose();
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Init logging FIRST so all subsequent operations are observable.
        AppLogger.Init();
        var settingsStore = new SettingsStore();
        var appSettings = settingsStore.Load();

        // Exception-Handler — jede Exception wird geloggt, eine Last-Chance-Messagebox zeigt den
        // Log-Pfad zu nicht-abgefangenen Exceptions.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        AppLogger.Info($"OS: {Environment.OSVersion}");
        AppLogger.Info($"Runtime: {Environment.Version}, x64: {Environment.Is64BitProcess}");
        AppLogger.Info($"User: {Environment.UserName}");

        try
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/LedProjekt.App;component/Themes/Tokens.xaml", UriKind.Absolute),
            });
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/LedProjekt.App;component/Themes/BaseStyles.xaml", UriKind.Absolute),
            });
            ThemeManager.ApplyTheme(appSettings.ActiveTheme);
            AppLogger.Info("Theme applied: " + ThemeManager.ActiveTheme);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to wire theme dictionaries — falling back to legacy styling.", ex);
        }

        // Smart "Bundle-Bootstrap" — wenn unser OpenRGB-Server noch nicht läuft,
        // wir starten den mitgelieferten OpenRGB.exe als reinen Server.
        // Ergebnis: ZERO Setup beim User. Einfach exe doppelklicken.
        OpenRgbBootstrap.TrySpawnIfMissing();

        _lhmHost = new LedProjekt.Hardware.Lhm.LhmComputerHost();
        // Host and port must match the server that OpenRgbBootstrap probes and spawns.
        _openRgb = new LedProjekt.Hardware.Providers.OpenRgbLedProvider(OpenRgbBootstrap.Host, OpenRgbBootstrap.Port, "Auralis");
        _auraDirect = new AsusAuraDirectLedProvider { EnumerationEnabled = true };
        var unknownHid = new UnknownHidLedProvider();
        AppLogger.Info("LhmComputerHost + OpenRgbLedProvider + AsusAuraDirectLedProvider + UnknownHidLedProvider instantiated.");

        var sensorProvider = new LedProjekt.Hardware.Providers.LhmSensorProvider(_lhmHost);
        var fanProvider = new LedProjekt.Hardware.Providers.LhmFanProvider(_lhmHost);
        // UnknownHidLedProvider als 3. Backend beim App-Start eingespeist.
        var detector = new CapabilityDetector(
            new ILedProvider[] { _openRgb, _auraDirect, unknownHid },
            new[] { fanProvider },
            new[] { sensorProvider });

        // App bootstrap — initialize + start the fan profile
        // controller if the user enabled it. Default is OFF so the runner
        // doesn't claim fan output unless the user opted in.
        var fanProfileStore = new LedProjekt.App.Settings.FanProfileStore(null);
        _fanController = new FanController(fanProvider, sensorProvider, fanProfileStore);
        AppLogger.Info($"FanController initialized: enabled={_fanController.Profiles.ControllerEnabled}, profiles={_fanController.Profiles.Profiles.Count}");
        // Off by default, so the controller claims fan output only when the user enabled it.
        if (_fanController.Profiles.ControllerEnabled)
        {
            _fanController.Start();
        }

        // Effect Editor — runs animated LED effects across zone targets
        // (OpenRGB or Aura direct). Idle until the user opens the Editor view or
        // a fx.* command arrives via HA / API.
        _effectRunner = new LedProjekt.App.FxControl.EffectRunner(
            providerResolver: providerId => providerId switch
            {
                "openrgb" => _openRgb,
                "asus-aura-direct" => _auraDirect,
                _ => null,
            },
            log: AppLogger.Info);

        _ccdMonitor = new LedProjekt.Hardware.Cpu.CcdMonitor();

        // API server — closures pull live data from the runners so HA / Telegram
        // readers always see the latest provider state.
        try
        {
            // On failure the field stays null. The app then runs without the API, and shutdown
            // skips it.
            _apiServer = new ApiServer(
                detector: detector,
                openRgb: _openRgb,
                sensors: sensorProvider,
                auraDirect: _auraDirect,
                fanController: _fanController,
                fanProvider: fanProvider,
                effectRunner: _effectRunner,
                ccdMonitor: _ccdMonitor,
                settings: appSettings.Api,
                5380);
            _apiServer.Start();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to start API server", ex);
        }

        // Home Assistant bridge — reuses the same state-reader closures as the
        // API server so all three integrations (HA, Native, File) reflect the
        // exact same controller state.
        try
        {
            // On failure the field stays null, and MainViewModel then receives a null bridge.
            _haBridge = new HomeAssistantBridge(
                detector: detector,
                openRgb: _openRgb,
                auraDirect: _auraDirect,
                fanController: _fanController,
                sensorProvider: sensorProvider,
                settings: appSettings.HomeAssistant,
                ledController: _effectRunner.Controller);
            _haBridge.Start();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to start Home Assistant bridge", ex);
        }

        var updateService = new UpdateService(appSettings.Updates.Channel);
        _mainVm = new ViewModels.MainViewModel(detector, _openRgb, _auraDirect, _fanController, sensorProvider, _haBridge, updateService, _effectRunner, _ccdMonitor);
        var shell = new LedProjekt.App.Views.AppShellWindow
        {
            DataContext = _mainVm,
        };
        // Hooked before Show so no close can bypass the orderly release.
        shell.Closing += OnMainWindowClosing;
        shell.Show();
        MainWindow = shell;
        AppLogger.Info("AppShellWindow shown.");
    }

    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogger.Error("Fatal dispatcher exception", e.Exception);
        try
        {
            MessageBox.Show(
                $"Auralis ist auf einen schwerwiegenden Fehler gestoßen und wird beendet.\n\nDetails im Log:\n{AppLogger.LogFilePath}",
                "Auralis — Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* ignore — App likely dying anyway */ }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLogger.Error("Unobserved task exception", e.Exception);
        e.SetObserved(); // prevents the runtime from tearing down the app
    }

    private void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            AppLogger.Error($"Fatal unhandled exception (terminating={e.IsTerminating})", e.ExceptionObject as Exception);
            // Tries to hand fan control back before the process may terminate.
            _fanController?.Dispose();
            AppLogger.Shutdown();
        }
        catch { /* ignore */ }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLogger.Info("App exiting.");
        // Dispose runs before the logger shuts down so its warnings still reach the log.
        Dispose();
        AppLogger.Shutdown();
        base.OnExit(e);
    }

    private async void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        // After a forced exit the window closes without any cleanup.
        if (_forcedExit) return;

        // StatusBar restart already owns the orderly shutdown. Immediate
        // cancellation prevents a second close from resuming Exit after that
        // shutdown task completes; other shutdown requests wait and then
        // continue with Exit below.
        if (_restartRequested)
        {
            e.Cancel = true;
            return;
        }

        // Explicit shutdown paths may already have completed cleanup.
        if (_disposed) return;
        // Closing is cancelled first; Shutdown closes the window later, once the asynchronous
        // release has finished.
        e.Cancel = true;

        // A repeated close while the release is running is only cancelled.
        if (_closeRequested) return;
        _closeRequested = true;
        try
        {
            await PrepareForShutdownAsync().ConfigureAwait(true);
            // If a restart began during preparation, the restart path owns the exit.
            if (!_restartRequested) Shutdown();
        }
        catch (OperationCanceledException) when (_forcedExit)
        {
            // The user deliberately exited without confirmed representative
            // hardware release. Providers stay intact.
        }
    }

    /// Prepares providers and detached child processes before the updater is
    /// launched. The update path will later re-enter <see cref="OnExit"/>; the
    /// coordinator's idempotent, shared task therefore does not dispose twice.
    internal Task PrepareForRestartAsync()
    {
        BeginRestartHandoff();
        return PrepareForShutdownAsync();
    }

    internal void BeginRestartHandoff()
    {
        // These flags and the window are only touched on the UI thread, so they need no locking.
        Dispatcher.VerifyAccess();
        _restartRequested = true;
        if (MainWindow is not null) MainWindow.IsEnabled = false;
    }

    internal void CancelUnpreparedRestart()
    {
        Dispatcher.VerifyAccess();
        // Once preparation has begun the app has crossed the point of no
        // return. Reopening it here could expose already-disposed providers
        // and must not turn a failed update handoff into a resurrection path.
        if (_shutdownPreparationTask is not null) return;

        _restartRequested = false;
        if (MainWindow is not null) MainWindow.IsEnabled = true;
    }

    private Task PrepareForShutdownAsync()
    {
        Dispatcher.VerifyAccess();
        if (MainWindow is not null) MainWindow.IsEnabled = false;

        // Built once. Consumers come before the controllers and providers they read. The
        // LhmComputerHost, which the sensor and fan providers wrap, comes last. The lambdas read
        // the fields when they run, so fields left null by failed starts are skipped.
        _shutdownCoordinator ??= new ShutdownCoordinator(
        [
            () => Dispatcher.InvokeAsync(() => { _mainVm?.Dispose(); }).Task,
            () => { _apiServer?.Dispose(); return Task.CompletedTask; },
            () => { _haBridge?.Dispose(); return Task.CompletedTask; },
            () => _fanController?.DisposeAsync().AsTask() ?? Task.CompletedTask,
            () => _effectRunner?.DisposeAsync().AsTask() ?? Task.CompletedTask,
            () => { _ccdMonitor?.Dispose(); return Task.CompletedTask; },
            () => { _auraDirect?.Dispose(); return Task.CompletedTask; },
            () => { _openRgb?.Dispose(); return Task.CompletedTask; },
            () => { _lhmHost?.Dispose(); return Task.CompletedTask; },
        ]);

        // Every caller shares this one task, so a second close or a restart awaits the same
        // release instead of starting another.
        return _shutdownPreparationTask ??= PrepareWithRecoveryAsync();
    }

    // A failed release may later succeed, and all disposers remain retryable.
    // Thus neither a headless update nor a restart to the normal app gets a
    // permanently disabled window or orphaned hardware owners.
    private async Task PrepareWithRecoveryAsync()
    {
        while (true)
        {
            try
            {
                await _shutdownCoordinator!.PrepareAsync().ConfigureAwait(true);
                // Set only after every release succeeded. Dispose and the Closing handler use it
                // to skip further cleanup.
                _disposed = true;
                return;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Hardware shutdown failed; keeping providers alive for retry.", ex);
                bool retry = MessageBox.Show(
                    MainWindow,
                    "Auralis konnte die Hardware nicht vollständig freigeben.\n\n" + ex.Message +
                    "\n\nSoll die Freigabe erneut versucht werden?\n\nJa: Erneut versuchen.\nNein: Beenden erzwingen. Die Lüftersteuerung wurde möglicherweise NICHT an das BIOS zurückgegeben; Lüfter können auf dem letzten festen Wert bleiben. Es wird kein Update gestartet.",
                    "Auralis — Hardware-Freigabe fehlgeschlagen",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)
                    == MessageBoxResult.Yes;
                if (retry) continue;

                // Set before Shutdown so the Closing handler lets the window close and Dispose
                // skips the fan release.
                _forcedExit = true;
                AppLogger.Warn("User forced exit without confirmed hardware release; no providers will be disposed.");
                // Exit code 1 marks the forced exit.
                Shutdown(1);
                // Throwing stops awaiting callers, such as the restart path, from continuing as if
                // the release had succeeded. The Closing handler swallows it only because
                // _forcedExit is set.
                throw new OperationCanceledException("Beenden ohne bestätigte Hardware-Freigabe erzwungen.");
            }
        }
    }

    /// <summary>
    /// Offers a yes/no retry without reopening auxiliary resources. A prepared
    /// shutdown remains prepared; the user may retry or close. Returns whether
    /// another update handoff should be attempted.
    /// </summary>
    internal bool ConfirmUpdateRetry(Exception exception)
    {
        Dispatcher.VerifyAccess();
        return MessageBox.Show(
            MainWindow,
            "Die Hardware ist freigegeben, aber das Update konnte nicht gestartet werden.\n\n"
            + exception.Message + "\n\nJa: Update erneut starten.\nNein: Auralis schließen.",
            "Auralis — Update-Neustart fehlgeschlagen",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }

    public void Dispose()
    {
        if (_disposed) return;

        // The orderly shutdown did not complete. Unless the user forced the exit,
        // make a last-chance attempt to release fan control.
        if (!_forcedExit)
        {
            // Reached when the app exits without a completed preparation. Fan control is still
            // released unless the user forced the exit.
            AppLogger.Warn("Process is terminating without completed orderly cleanup; attempting fan release.");
            try { _fanController?.Dispose(); }
            catch (Exception ex) { AppLogger.Warn($"Last-chance fan release failed: {ex.Message}"); }
        }

        GC.SuppressFinalize(this);
    }
}
