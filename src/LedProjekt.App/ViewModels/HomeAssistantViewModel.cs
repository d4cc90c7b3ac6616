/*
 * Copies a HomeAssistantSettings object into editable observable properties for the dialog, then
 * rebuilds a normalized settings object from them whenever it saves or tests. Saving hands that
 * object to the persist callback supplied by the caller. Testing passes it to the bridge's static
 * connection test with a ten-second timeout. When a bridge instance is given, its StatusChanged
 * events feed StatusText. IsBusy disables both commands while a test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LedProjekt.App.HomeAssistant;
using LedProjekt.App.Settings;
using Microsoft.Win32;

namespace LedProjekt.App.ViewModels;

/// <summary>Einstellungsdialog der Home-Assistant-Integration (MQTT-Discovery).</summary>
public sealed partial class HomeAssistantViewModel : ObservableObject
{
    private readonly HomeAssistantBridge? _bridge;
    private readonly Action<HomeAssistantSettings> _persist;
    // Bleibt in diesem Dialog unverändert und wird beim Speichern übernommen.
    private readonly List<string> _sensorAllowlist;

    [ObservableProperty] public partial bool Enabled { get; set; }
    [ObservableProperty] public partial string BrokerHost { get; set; }
    [ObservableProperty] public partial int BrokerPort { get; set; }
    [ObservableProperty] public partial string Username { get; set; }
    [ObservableProperty] public partial string Password { get; set; }
    [ObservableProperty] public partial bool UseTls { get; set; }
    [ObservableProperty] public partial string DiscoveryPrefix { get; set; }
    [ObservableProperty] public partial string BaseTopic { get; set; }
    [ObservableProperty] public partial string DeviceName { get; set; }
    [ObservableProperty] public partial bool ExposeLights { get; set; }
    [ObservableProperty] public partial bool ExposeFans { get; set; }
    [ObservableProperty] public partial bool ExposeSensors { get; set; }

    /// <summary>Status-Zeile unten im Dialog (live vom Bridge-Status gespeist).</summary>
    [ObservableProperty] public partial string StatusText { get; set; }

    /// <summary>Während des Verbindungstests: Buttons deaktivieren.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsBusy { get; set; }

    public HomeAssistantViewModel(HomeAssistantSettings settings, HomeAssistantBridge? bridge, Action<HomeAssistantSettings> persist)
    {
        _bridge = bridge;
        _persist = persist;
        // ToList makes a separate list, so the list held here is not the same instance as the one
        // in the incoming settings object.
        _sensorAllowlist = settings.SensorAllowlist.ToList();

        Enabled = settings.Enabled;
        BrokerHost = settings.BrokerHost;
        BrokerPort = settings.BrokerPort;
        Username = settings.Username;
        Password = settings.Password;
        UseTls = settings.UseTls;
        DiscoveryPrefix = settings.DiscoveryPrefix;
        BaseTopic = settings.BaseTopic;
        DeviceName = settings.DeviceName;
        ExposeLights = settings.ExposeLights;
        ExposeFans = settings.ExposeFans;
        ExposeSensors = settings.ExposeSensors;

        // With no bridge, or a bridge whose Status is null, the status line starts as "Inaktiv".
        StatusText = bridge?.Status ?? "Inaktiv";
        if (bridge is not null)
            bridge.StatusChanged += OnBridgeStatusChanged;
    }

    private void OnBridgeStatusChanged(string status)
    {
        // Der Dialog läuft auf dem UI-Thread; StatusChanged kommt vom Bridge-Thread.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => StatusText = status);
        else
            StatusText = status;
    }

    private bool NotBusy() => !IsBusy;

    /// <summary>
    /// Host, base topic and device name are trimmed, and null becomes an empty string. Username and
    /// password are kept untrimmed. A blank prefix falls back to "homeassistant", so "  " gives
    /// "homeassistant" and " ha " gives "ha". The allowlist is copied again, so each result gets
    /// its own list.
    /// </summary>
    private HomeAssistantSettings CurrentSettings() => new()
    {
        Enabled = Enabled,
        BrokerHost = BrokerHost?.Trim() ?? "",
        BrokerPort = BrokerPort,
        Username = Username ?? "",
        Password = Password ?? "",
        UseTls = UseTls,
        DiscoveryPrefix = string.IsNullOrWhiteSpace(DiscoveryPrefix) ? "homeassistant" : DiscoveryPrefix.Trim(),
        BaseTopic = BaseTopic?.Trim() ?? "",
        DeviceName = DeviceName?.Trim() ?? "",
        ExposeLights = ExposeLights,
        ExposeFans = ExposeFans,
        ExposeSensors = ExposeSensors,
        SensorAllowlist = _sensorAllowlist.ToList(),
    };

    /// <summary>
    /// NotBusy is re-queried whenever IsBusy changes, through its NotifyCanExecuteChangedFor
    /// attributes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private void Save()
    {
        _persist(CurrentSettings());
        // When the integration is enabled, StatusText is left untouched here and only changes
        // through later bridge status events.
        if (!Enabled)
            StatusText = "Gespeichert — Integration deaktiviert.";
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task TestConnectionAsync()
    {
        // This check runs before IsBusy is set, so an empty host never disables the buttons.
        if (string.IsNullOrWhiteSpace(BrokerHost))
        {
            StatusText = "Bitte zuerst einen Broker-Host eintragen.";
            return;
        }
        IsBusy = true;
        StatusText = "Teste Verbindung …";
        try
        {
            // The token cancels after ten seconds. If the test observes it, the timeout arrives as
            // the OperationCanceledException handled below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // ConfigureAwait(true) resumes on the captured context, so the StatusText and IsBusy
            // updates that follow run there.
            var (ok, message) = await HomeAssistantBridge.TestConnectionAsync(CurrentSettings(), cts.Token).ConfigureAwait(true);
            StatusText = ok ? "✓ " + message : "✗ " + message;
        }
        catch (OperationCanceledException)
        {
            StatusText = "✗ Zeitüberschreitung (10 s) — Broker nicht erreichbar?";
        }
        catch (Exception ex)
        {
            StatusText = "✗ " + ex.Message;
        }
        finally
        {
            // Runs on every path after IsBusy was set, re-enabling both commands.
            IsBusy = false;
        }
    }
}
