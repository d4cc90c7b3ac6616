/*
 * Connects to a Home Assistant server with a URL and token, shows its lights as per-lamp view
 * models, and sends colour, white-tone or on/off commands to them. ConnectAsync builds a new
 * client, then tests it and fetches the light list under one shared 12-second deadline. It then
 * restores each lamp's selection and colour or kelvin from the saved settings. Each lamp's own
 * ApplyCommand calls back into ApplyLampAsync here. Changes to selection, colour or kelvin rebuild
 * the saved lamp map and hand a fresh NetworkSettings to the persist callback; _suppressPersist
 * blocks those writes while the list is rebuilt.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LedProjekt.App.HomeAssistant;
using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core;

namespace LedProjekt.App.ViewModels;

/// <summary>
/// A Home-Assistant light rendered for the network tab, with its detected
/// capability and the colour or white tone chosen for it.
/// </summary>
public sealed partial class NetworkLampViewModel : ObservableObject
{
    public string EntityId { get; }
    public string Name { get; }
    public HaLightCapability Capability { get; }
    public int MinKelvin { get; }
    public int MaxKelvin { get; }

    /// <summary>
    /// At most one of these flags is true; a lamp whose capability is none of these three reports
    /// all three as false.
    /// </summary>
    public bool IsColor => Capability == HaLightCapability.Color;
    public bool IsColorTemp => Capability == HaLightCapability.ColorTemp;
    public bool IsDimmable => Capability == HaLightCapability.Dimmable;

    /// <summary>
    /// Every capability other than ColorTemp and Color, Dimmable included, gets the on/off label.
    /// </summary>
    public string CapabilityLabel => Capability switch
    {
        HaLightCapability.ColorTemp => "Weißton",
        HaLightCapability.Color => "Farbe",
        _ => "An/Aus",
    };

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _state;
    [ObservableProperty] private Color _color;
    [ObservableProperty] private int _kelvin;

    public NetworkLampViewModel(HaLight light, bool isSelected, Color color, int kelvin,
                                Func<NetworkLampViewModel, Task> apply)
    {
        EntityId = light.EntityId;
        Name = light.FriendlyName;
        State = light.State;
        Capability = light.Capability;
        MinKelvin = light.MinKelvin;
        MaxKelvin = light.MaxKelvin;
        IsSelected = isSelected;
        Color = color;
        Kelvin = kelvin;
        // The command passes this lamp to the parent's callback, so the parent decides how the
        // lamp is applied.
        ApplyCommand = new AsyncRelayCommand(() => apply(this));
    }

    public IAsyncRelayCommand ApplyCommand { get; }
}

/// <summary>
/// Home Assistant integration tab: connect, list lights, set selected lamps. Settings
/// persist back via the injected persist callback.
/// </summary>
public sealed partial class NetworkViewModel : ObservableObject, IDisposable
{
    private readonly Action<NetworkSettings> _persist;
    /// <summary>
    /// Maps entity id to "ct:&lt;kelvin&gt;" or "#RRGGBB" with case-insensitive keys; Persist
    /// replaces it from the current selection.
    /// </summary>
    private Dictionary<string, string> _savedLamps;
    private HomeAssistantClient? _ha;
    /// <summary>
    /// While true, property changes on lamp view models do not trigger Persist.
    /// </summary>
    private bool _suppressPersist;

    [ObservableProperty] private string _haUrl;
    [ObservableProperty] private string _haToken;
    [ObservableProperty] private string _haStatus = "Nicht verbunden";
    [ObservableProperty] private bool _haConnected;
    [ObservableProperty] private bool _isBusy;

    public ObservableCollection<NetworkLampViewModel> Lamps { get; } = new();

    public NetworkViewModel(NetworkSettings settings, Action<NetworkSettings> persist)
    {
        _persist = persist;
        HaUrl = settings.HaUrl;
        HaToken = settings.HaToken;
        // Copied into a new dictionary, so later replacements of _savedLamps leave the settings
        // object's map untouched.
        _savedLamps = new Dictionary<string, string>(settings.HaLamps, StringComparer.OrdinalIgnoreCase);
    }

    private bool NotBusy() => !IsBusy;

    partial void OnIsBusyChanged(bool value)
    {
        // ConnectCommand's CanExecute reads IsBusy, so the command must be told to re-query
        // whenever it flips.
        ConnectCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------ connect

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(HaUrl) || string.IsNullOrWhiteSpace(HaToken))
        {
            HaStatus = "Bitte URL und Token eintragen.";
            return;
        }

        IsBusy = true;
        HaStatus = "Verbinde …";
        try
        {
            // Any earlier client is disposed before a reconnect replaces it.
            _ha?.Dispose();
            _ha = new HomeAssistantClient(HaUrl.Trim(), HaToken.Trim());
            // Hard overall deadline for the test and the light list.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // Continuations stay on the captured context because they update bound properties and
            // the Lamps collection.
            var (ok, message) = await _ha.TestAsync(cts.Token).ConfigureAwait(true);
            if (!ok)
            {
                HaConnected = false;
                HaStatus = "✗ " + message;
                return;
            }

            var lightsResult = await _ha.GetLightsAsync(cts.Token).ConfigureAwait(true);
            // Suppression stops the lamp constructors' initial property values from persisting a
            // half-built list.
            _suppressPersist = true;
            // Handlers come off the old lamps before they are cleared, so discarded view models
            // can no longer call Persist.
            DetachLampHandlers();
            Lamps.Clear();
            foreach (var light in lightsResult)
            {
                // A lamp counts as selected only if its entity id is in the saved map.
                bool selected = _savedLamps.TryGetValue(light.EntityId, out var saved);
                var color = Colors.White;
                // The default white tone is the middle of the lamp's range, e.g. 2000 and 6500
                // give 4250.
                int kelvin = (light.MinKelvin + light.MaxKelvin) / 2;
                if (selected && saved != null)
                {
                    // Example: "ct:7000" on a lamp with max 6500 clamps to 6500. A "ct:" value
                    // that fails to parse falls through to hex parsing.
                    if (saved.StartsWith("ct:", StringComparison.Ordinal) && int.TryParse(saved.AsSpan(3), out var savedKelvin))
                        kelvin = Math.Clamp(savedKelvin, light.MinKelvin, light.MaxKelvin);
                    else
                    {
                        // An ArgumentException from the hex parse is swallowed and leaves the
                        // colour white.
                        try { var c = RgbColor.FromHex(saved); color = Color.FromRgb(c.R, c.G, c.B); }
                        catch (ArgumentException) { }
                    }
                }
                var vm = new NetworkLampViewModel(light, selected, color, kelvin, ApplyLampAsync);
                vm.PropertyChanged += OnLampChanged;
                Lamps.Add(vm);
            }
            _suppressPersist = false;

            HaConnected = true;
            int withColor = Lamps.Count(x => x.IsColor);
            int withCT = Lamps.Count(x => x.IsColorTemp);
            HaStatus = $"✓ Verbunden · {Lamps.Count} Lampen ({withColor} Farbe, {withCT} Weißton)";
            // Persisting once after the rebuild drops saved entries for lights no longer listed
            // and stores the trimmed URL and token.
            Persist();
        }
        catch (OperationCanceledException)
        {
            // Cancellation here means the 12-second deadline expired during the test or the light
            // fetch.
            HaConnected = false;
            HaStatus = "✗ Zeitüberschreitung (12 s) — URL erreichbar?";
        }
        catch (Exception ex)
        {
            HaConnected = false;
            HaStatus = "✗ " + ex.Message;
            AppLogger.Error("HA connect failed", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------ apply

    private async Task ApplyLampAsync(NetworkLampViewModel lamp)
    {
        // Nothing is sent until a connect has created a client.
        if (_ha == null) return;
        // Applying selects the lamp, which through OnLampChanged also persists it.
        lamp.IsSelected = true;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await ApplyOneAsync(lamp, cts.Token).ConfigureAwait(true);
            lamp.State = "on";
            HaStatus = "✓ " + lamp.Name + " gesetzt";
        }
        catch (Exception ex) { HaStatus = "✗ " + lamp.Name + ": " + ex.Message; }
    }

    [RelayCommand]
    private async Task ApplySelectedAsync()
    {
        if (_ha == null) return;
        // Taking a snapshot means selection changes made during the awaits do not alter this run.
        var selected = Lamps.Where(l => l.IsSelected).ToList();
        if (selected.Count == 0) { HaStatus = "Keine Lampe ausgewählt."; return; }
        // Failures are only logged; the status reports successes against attempts, e.g. 2/3.
        int ok = 0;
        foreach (var lamp in selected)
        {
            try
            {
                // Each lamp gets its own 8-second deadline, so one slow lamp does not eat into the
                // time of the others.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await ApplyOneAsync(lamp, cts.Token).ConfigureAwait(true);
                lamp.State = "on";
                ok++;
            }
            catch (Exception ex) { AppLogger.Warn($"HA apply {lamp.EntityId}: {ex.Message}"); }
        }
        HaStatus = $"✓ {ok}/{selected.Count} Lampen gesetzt";
    }

    [RelayCommand]
    private async Task TurnOnAsync(NetworkLampViewModel? lamp)
    {
        if (lamp == null || _ha == null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _ha.TurnOnAsync(lamp.EntityId, cts.Token).ConfigureAwait(true);
            lamp.State = "on";
            HaStatus = "✓ " + lamp.Name + " an";
        }
        catch (Exception ex) { HaStatus = "✗ " + lamp.Name + ": " + ex.Message; }
    }

    [RelayCommand]
    private async Task TurnOffAsync(NetworkLampViewModel? lamp)
    {
        if (lamp == null || _ha == null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _ha.TurnOffAsync(lamp.EntityId, cts.Token).ConfigureAwait(true);
            lamp.State = "off";
            HaStatus = "✓ " + lamp.Name + " aus";
        }
        catch (Exception ex) { HaStatus = "✗ " + lamp.Name + ": " + ex.Message; }
    }

    private Task ApplyOneAsync(NetworkLampViewModel lamp, CancellationToken ct)
    {
        // Every lamp that is not ColorTemp, on/off-only ones included, is sent its RGB colour;
        // ColorTemp lamps get their kelvin.
        if (!lamp.IsColorTemp)
            return _ha!.SetColorAsync(lamp.EntityId, lamp.Color.R, lamp.Color.G, lamp.Color.B, ct);
        return _ha!.SetColorTempAsync(lamp.EntityId, lamp.Kelvin, ct);
    }

    // --------------------------------------------------------- persistence

    private void OnLampChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_suppressPersist) return;
        // Only these three properties are stored, so State updates from commands never trigger a
        // save.
        if (e.PropertyName is nameof(NetworkLampViewModel.IsSelected)
            or nameof(NetworkLampViewModel.Color)
            or nameof(NetworkLampViewModel.Kelvin))
        {
            Persist();
        }
    }

    private void DetachLampHandlers()
    {
        foreach (var lamp in Lamps)
            lamp.PropertyChanged -= OnLampChanged;
    }

    /// <summary>
    /// Rebuilds the map from the selected lamps only; e.g. kelvin 3000 gives "ct:3000" and colour
    /// (255,128,0) gives "#FF8000".
    /// </summary>
    private void Persist()
    {
        var lamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lamp in Lamps.Where(l => l.IsSelected))
            lamps[lamp.EntityId] = lamp.IsColorTemp
                ? $"ct:{lamp.Kelvin}"
                : $"#{lamp.Color.R:X2}{lamp.Color.G:X2}{lamp.Color.B:X2}";
        // Keeping this copy lets a later reconnect restore the most recent choices.
        _savedLamps = lamps;

        _persist(new NetworkSettings
        {
            HaUrl = HaUrl?.Trim() ?? string.Empty,
            HaToken = HaToken?.Trim() ?? string.Empty,
            HaLamps = lamps,
        });
    }

    public void Dispose()
    {
        // Detaching first stops lamp changes from calling Persist after disposal; clearing _ha
        // makes the apply and turn-on/off methods return early.
        DetachLampHandlers();
        _ha?.Dispose();
        _ha = null;
    }
}
