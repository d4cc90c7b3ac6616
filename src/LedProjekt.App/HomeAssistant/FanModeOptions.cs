/*
 * Maps each FanMode to the label offered in the Home Assistant select and turns a received label
 * back into a mode, so the two directions round-trip for the five listed modes.
 */
using System;
using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// The fan modes Home Assistant can choose.
/// </summary>
public static class FanModeOptions
{
    public static readonly string[] Options =
    {
        ToLabel(FanMode.Auto),
        ToLabel(FanMode.TargetTemp),
        ToLabel(FanMode.Manual),
        ToLabel(FanMode.Off),
        ToLabel(FanMode.BiosDefault),
    };

    /// <summary>
    /// Any value outside the five named modes falls back to the "BIOS" label rather than throwing.
    /// </summary>
    public static string ToLabel(FanMode mode) => mode switch
    {
        FanMode.Auto        => "Auto",
        FanMode.TargetTemp  => "Target",
        FanMode.Manual      => "Manual",
        FanMode.Off         => "Off",
        FanMode.BiosDefault => "BIOS",
        _                   => "BIOS",
    };

    public static bool TryParse(string? label, out FanMode mode)
    {
        // Matching is trimmed and case-insensitive, so " TARGET " and "ziel" both yield
        // TargetTemp; a null label skips every case and lands in default.
        switch (label?.Trim().ToLowerInvariant())
        {
            case "auto":   mode = FanMode.Auto;        return true;
            case "target":
            case "ziel":   mode = FanMode.TargetTemp; return true;
            case "manual": mode = FanMode.Manual;      return true;
            case "off":    mode = FanMode.Off;         return true;
            case "bios":   mode = FanMode.BiosDefault; return true;
            // On failure the out value is still set to BiosDefault, so callers must check the
            // return value rather than the mode.
            default:       mode = FanMode.BiosDefault; return false;
        }
    }
}
