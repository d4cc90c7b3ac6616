using System;
using CommunityToolkit.Mvvm.ComponentModel;
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using System.Collections.ObjectModel;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
namespace LedProjekt.App.ViewModels;

/// <summary>
/// Eine Zeile in der Geräteliste des GUI mit lokaler Auswahl- und
/// Farbzustand. Das darunterliegende <see cref="LedDevice"/> bleibt unverändert.
/// </summary>
public sealed partial class LedDeviceViewModel : ObservableObject
{
    public LedDeviceViewModel(LedDevice device)
    {
        Device = device;
    }

    public LedDevice Device { get; }

    public string Id => Device.Id;

    public string Name => Device.Name;

    public string Vendor => Device.Vendor;

    /// <summary>
    /// Vom Nutzer vergebener Name für dieses Gerät; überschreibt
    /// <see cref="Name"/> nur in der Anzeige – das darunterliegende
    /// <see cref="Device"/> bleibt unverändert. Leer/null = Original-Name anzeigen.
    /// </summary>
    [ObservableProperty] private string? customName;

    /// <summary>Anzeigename: der selbst vergebene Name, falls gesetzt, sonst der Original-Name.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CustomName) ? Name : CustomName!;

    /// <summary>Tooltip mit dem Original-Namen und Hersteller (mit Hinweis, wenn ein eigener Name gesetzt ist).</summary>
    public string NameToolTip => string.IsNullOrWhiteSpace(CustomName)
        ? Name + "  ·  " + Vendor
        : Name + "  ·  " + Vendor + "  (umbenannt)";

    /// <summary>True, während dieses Gerät gerade in der Geräteliste umbenannt wird.</summary>
    [ObservableProperty] private bool isEditingName;

    /// <summary>Editierpuffer für die Umbenennung.</summary>
    [ObservableProperty] private string editNameBuffer = string.Empty;

    /// <summary>
    /// False, wenn der Treiber dieses Geräts im gebündelten OpenRGB nicht
    /// eingebaut ist („unknown-hid“).
    /// </summary>
    public bool IsSupported => !string.Equals(ProviderId, "unknown-hid", StringComparison.Ordinal);

    /// <summary>
    /// False bei Geräten, die OpenRGB zwar erkennt, aber nur mit
    /// herstellereigenen Modi statt einzeln setzbarer LED-Farben ansteuert.
    /// Siehe <see cref="LedDevice.SupportsPerLedColor"/>.
    /// </summary>
    public bool SupportsPerLedColor => Device.SupportsPerLedColor;

    /// <summary>
    /// Null means the device is fully controllable and no hint is shown; otherwise the text
    /// explains whether only the driver or only per-LED colour is missing.
    /// </summary>
    public string? SupportHint
    {
        get
        {
            if (IsSupported)
            {
                return SupportsPerLedColor
                    ? null
                    : "Erkannt, aber keine Per-LED-Farbsteuerung: Dieses Gerät (häufig GPUs) bietet im "
                      + "gebündelten OpenRGB nur fest eingebaute Hersteller-Effekte, keinen Direct-Modus. "
                      + "Farben/Effekte aus Auralis greifen daher nicht — nur die Hardware-Modi des Geräts.";
            }

            return "Erkannt, aber nicht steuerbar: Für dieses RGB-Gerät hat weder Auralis noch das "
                 + "gebündelte OpenRGB einen Treiber. 2,4-GHz-Funk-Tastaturen/-Mäuse lassen sich meist nur "
                 + "über die Herstellersoftware steuern. Per USB-Kabel erkennt OpenRGB manche Geräte zusätzlich.";
        }
    }

    /// <summary>
    /// Devices without a driver show no LED count, because the count is not meaningful without
    /// control.
    /// </summary>
    public string LedCountText => IsSupported
        ? (Device.SupportsPerLedColor
            ? $"{LedCount} LEDs"
            : $"{LedCount} LEDs · nur Hersteller-Effekte")
        : "kein Treiber";

    public int LedCount => Device.LedCount;

    public string ProviderId => Device.ProviderId;

    /// <summary>
    /// Stabiler Schlüssel desselben Geräts über einen App-Restart hinweg:
    /// Driver-ID + Produktname.
    /// </summary>
    public string StableKey => ProviderId + "|" + Name;

    /// <summary>
    /// Unterstützte Hardware-Modi (z. B. „Static“, „Breathing“).
    /// </summary>
    public ObservableCollection<string> AvailableModes { get; } = [];

    /// <summary>
    /// Depends on AvailableModes being filled by the caller; this property raises no change
    /// notification when the collection changes.
    /// </summary>
    public bool SupportsEffects => AvailableModes.Count > 0;

    [ObservableProperty]
    private MediaColor desiredColor = MediaColors.Red;

    [ObservableProperty]
    private string desiredColorHex = "#FF0000";

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Starts as "Direct", even for devices whose AvailableModes do not contain that name.
    /// </summary>
    [ObservableProperty]
    private string modeName = "Direct";

    /// <summary>
    /// DisplayName and NameToolTip are computed from CustomName, so the generated setter does not
    /// notify them; without these calls the list keeps showing the old name.
    /// </summary>
    partial void OnCustomNameChanged(string? value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(NameToolTip));
    }

    partial void OnDesiredColorChanged(MediaColor value)
    {
        // Alpha is dropped: the hex text carries only R, G and B, e.g. (255, 128, 0) gives
        // "#FF8000". The colour picker can therefore not keep a transparency value across a round
        // trip through the text.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        // Only writes when the text differs, so the colour/hex pair settles after one round
        // instead of firing change notifications back and forth.
        if (DesiredColorHex != hex)
        {
            DesiredColorHex = hex;
        }
    }

    partial void OnDesiredColorHexChanged(string value)
    {
        try
        {
            // Throws ArgumentException on partial input while typing (e.g. "#FF"); the catch below
            // leaves DesiredColor at its last valid value.
            var rgb = RgbColor.FromHex(value);
            // FromRgb always yields an opaque colour, so comparing with DesiredColor matches the
            // hex written by OnDesiredColorChanged and stops the loop there.
            var color = MediaColor.FromRgb(rgb.R, rgb.G, rgb.B);
            if (color != DesiredColor)
            {
                DesiredColor = color;
            }
        }
        catch (ArgumentException)
        {
            // Unvollständige/ungültige Eingabe während der Texteingabe – ignorieren,
            // bis sie gültig ist.
        }
    }
}
