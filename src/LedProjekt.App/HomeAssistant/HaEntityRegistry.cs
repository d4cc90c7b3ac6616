/*
 * Builds, in one pass, the immutable set of Home Assistant entities from the hardware capability
 * matrix: one device record, then lights, fan-mode selects and temperature sensors, each group
 * only when its settings flag is on. Object and unique ids are derived from HaTopics.BaseId plus
 * the sanitized hardware id, so they stay stable while the hardware ids do. Light effect lists are
 * read from the OpenRGB provider at build time, and the result does not change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LedProjekt.App.Logging;
using LedProjekt.App.Settings;
using LedProjekt.Core.Capability;
using LedProjekt.Core.FanCurves;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Built once, shared by discovery and the command/state wiring.
/// </summary>
public sealed class HaEntityRegistry
{
    public const string BlinkEffect = "Blink";

    public HaDevice Device { get; }
    public IReadOnlyList<HaLightEntity> Lights { get; }
    public IReadOnlyList<HaSelectEntity> Selects { get; }
    public IReadOnlyList<HaSensorEntity> Sensors { get; }

    private HaEntityRegistry(HaDevice device,
        IReadOnlyList<HaLightEntity> lights,
        IReadOnlyList<HaSelectEntity> selects,
        IReadOnlyList<HaSensorEntity> sensors)
    {
        Device = device;
        Lights = lights;
        Selects = selects;
        Sensors = sensors;
    }

    /// <summary>
    /// Build is the only way to get an instance; a disabled group becomes an empty list, not null,
    /// so consumers can iterate all three unconditionally.
    /// </summary>
    public static HaEntityRegistry Build(
        CapabilityMatrix matrix,
        HomeAssistantSettings settings,
        OpenRgbLedProvider openRgb,
        HaTopics topics,
        string deviceName,
        string swVersion)
    {
        var device = new HaDevice
        {
            Identifiers = new[] { topics.BaseId },
            Name = deviceName,
            SwVersion = swVersion,
        };

        var lights = settings.ExposeLights ? BuildLights(matrix, openRgb, topics) : new();
        var selects = settings.ExposeFans ? BuildSelects(matrix, topics) : new();
        var sensors = settings.ExposeSensors ? BuildSensors(matrix, settings, topics) : new();

        return new HaEntityRegistry(device, lights, selects, sensors);
    }

    private static List<HaLightEntity> BuildLights(
        CapabilityMatrix matrix, OpenRgbLedProvider openRgb, HaTopics topics)
    {
        var result = new List<HaLightEntity>();
        // Devices reporting zero LEDs are dropped, and with none left no light is published at
        // all, not even the aggregate one.
        var leds = matrix.Leds.Where(d => d.LedCount > 0).ToList();
        if (leds.Count == 0) return result;

        // One "all" light that drives the whole system (every LED device) …
        result.Add(new HaLightEntity(
            "all", "Alle LEDs", topics.BaseId + "_all",
            null, new[] { BlinkEffect }, true));

        // … plus one per device for more granular control.
        foreach (var device in leds)
        {
            // Effects are computed per device because only OpenRGB devices can report their own
            // modes.
            var effects = EffectListFor(device, openRgb);
            result.Add(new HaLightEntity(
                "led_" + HaTopics.Sanitize(device.Id),
                device.Name,
                topics.BaseId + "_led_" + HaTopics.Sanitize(device.Id),
                device, effects, false));
        }
        return result;
    }

    private static string[] EffectListFor(LedDevice device, OpenRgbLedProvider openRgb)
    {
        if (device.ProviderId == "openrgb")
        {
            try
            {
                // The provider's mode names get Blink appended and duplicates removed ignoring
                // case, so a provider that already reports "blink" keeps its own spelling and no
                // second entry appears.
                return openRgb.GetModeNames(device).Append(BlinkEffect)
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"HA: could not read modes for '{device.Name}': {ex.Message}");
            }
        }
        // Reached both for non-OpenRGB devices and when reading modes throws, so every light still
        // offers at least Blink.
        return new[] { BlinkEffect };
    }

    private static List<HaSelectEntity> BuildSelects(CapabilityMatrix matrix, HaTopics topics)
    {
        var result = new List<HaSelectEntity>();
        // Only writable fans get a select; read-only fans are left out, and with none writable
        // there is no aggregate "fan_mode" select either.
        var fans = matrix.Fans.Where(f => f.IsWritable).ToList();
        if (fans.Count == 0) return result;

        // The aggregate select carries a null fan id, while per-fan selects carry fan.Id.
        result.Add(new HaSelectEntity(
            "fan_mode", "Lüfter-Modus (alle)",
            topics.BaseId + "_fan_mode", null,
            FanModeOptions.Options, true));

        foreach (var fan in fans)
        {
            result.Add(new HaSelectEntity(
                "fan_" + HaTopics.Sanitize(fan.Id), fan.Name,
                topics.BaseId + "_fan_" + HaTopics.Sanitize(fan.Id),
                fan.Id, FanModeOptions.Options, false));
        }
        return result;
    }

    private static List<HaSensorEntity> BuildSensors(
        CapabilityMatrix matrix, HomeAssistantSettings settings, HaTopics topics)
    {
        var temps = matrix.Sensors.Where(s => s.Kind == SensorKind.Temperature).ToList();

        // A non-empty allowlist picks sensors by exact id with no count limit; otherwise the
        // curated name filter applies, capped at the first 20 matches in matrix order.
        var chosen = settings.SensorAllowlist.Count > 0
            ? temps.Where(s => settings.SensorAllowlist.Contains(s.Id)).ToList()
            // Nothing chosen → a curated few, so HA doesn't get 120 temp
            // sensors. Prefer CPU/GPU and the package summaries over every
            // individual core and curve point.
            : temps.Where(IsCuratedTemperature).Take(20).ToList();

        return chosen.Select(s => new HaSensorEntity(
            "temp_" + HaTopics.Sanitize(s.Id), s.Name,
            topics.BaseId + "_temp_" + HaTopics.Sanitize(s.Id), s.Id)).ToList();
    }

    /// <summary>
    /// Exclusions are checked before the wanted list, so "CPU Core #2" is rejected even though it
    /// contains "cpu", while "CPU Package" passes.
    /// </summary>
    private static bool IsCuratedTemperature(SensorChannel s)
    {
        var n = s.Name.ToLowerInvariant();

        // Individual cores and calibration curves out, package/summary sensors
        // in -- so the auto-picked set is what a person would actually want
        // on a dashboard rather than a flood of per-core entities.
        if (n.Contains("core #") || n.Contains("distance to") || n.Contains("tjmax"))
            return false;

        string[] wanted =
        {
            "package", "tctl", "tdie",   // CPU summaries
            "cpu", "gpu",
            "hot spot", "hotspot", "junction",
            "mainboard", "motherboard", "system", "chipset", "vrm",
        };
        // A name passes when it contains any of the wanted fragments, for example "GPU Hot Spot"
        // matches both "gpu" and "hot spot".
        return wanted.Any(n.Contains);
    }
}
