using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LedProjekt.App.Logging;

namespace LedProjekt.App.Settings;

/// <summary>
/// A user-defined virtual sensor: an aggregate over other sensors (e.g. "Hottest core"
/// = max of the per-thread CPU temps), resolved against the live sensor tree by
/// <see cref="Core.Capability.VirtualSensorDef"/> rather than being read from the
/// hardware provider. The op is stored as its string name so the JSON stays
/// readable and a future op reorder can't silently remap an existing sensor.
/// </summary>
public sealed class VirtualSensorSetting
{
    /// <summary>Channel id of the form <c>/virtual/&lt;id&gt;</c> — the stable handle the rest of the app keys off.</summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>One of "Max" | "Min" | "Average" (see <see cref="Core.Capability.VirtualSensorOp"/>).</summary>
    public string Op { get; set; } = "Max";
    /// <summary>
    /// Operands of the aggregation, usually sensor ids.
    /// </summary>
    public List<string> SourceIds { get; set; } = new();
    /// <summary>Constant added AFTER the op, in the sources' unit. Per-entry because offsets
    /// are per-sensor calibration, not a property of the aggregation.</summary>
    public double OffsetC { get; set; }

    /// <summary>
    /// Op parses case-insensitively, and an unknown name falls back to Max. SourceIds is passed as
    /// is, so the def shares this list, whereas FromDef copies.
    /// </summary>
    public Core.Capability.VirtualSensorDef ToDef() => new(
        Id: Id,
        Name: Name,
        Op: Enum.TryParse<Core.Capability.VirtualSensorOp>(Op, ignoreCase: true, out var o)
            ? o : Core.Capability.VirtualSensorOp.Max,
        SourceIds: SourceIds,
        OffsetC: OffsetC);

    public static VirtualSensorSetting FromDef(Core.Capability.VirtualSensorDef def) => new()
    {
        Id = def.Id,
        Name = def.Name,
        Op = def.Op.ToString(),
        SourceIds = new(def.SourceIds),
        OffsetC = def.OffsetC,
    };
}

public sealed class SettingsStore
{
    public string FilePath { get; }

    public SettingsStore()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LedProjekt");

        // Created here so Load and Save can assume the folder exists. A failure throws from the
        // constructor, not from Load.
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, "settings.json");
    }

    public AppSettings Load()
    {
        // A missing file is the normal first run, so defaults are returned without a warning.
        if (!File.Exists(FilePath))
            return AppSettings.Default;

        try
        {
            string json = File.ReadAllText(FilePath);
            // A file holding JSON null deserialises to null and also yields defaults. A malformed
            // file is only logged and stays on disk until the next Save replaces it.
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? AppSettings.Default;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Failed to load settings: {ex.Message} — using defaults.");
            return AppSettings.Default;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so callers cannot tell whether the write happened.
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            AtomicFile.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save settings: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Null properties are omitted when writing, so on load they take their initializer values
    /// rather than null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Small atomic-write helper for app state files: write to a <c>.tmp</c> sibling first
/// then <see cref="File.Move(string, string, bool)"/> over the target so a crash
/// mid-write never leaves a corrupt file. Tmp is overwritten each save.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        string tmpPath = path + ".tmp";
        try
        {
            File.WriteAllText(tmpPath, contents);
            File.Move(tmpPath, path, overwrite: true);
        }
        catch
        {
            // A failed delete is ignored so that the original exception is the one rethrown.
            try { File.Delete(tmpPath); } catch (Exception) { /* best effort */ }
            throw;
        }
    }
}
