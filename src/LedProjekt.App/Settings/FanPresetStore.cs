using System.IO;
using System.Text.Json;
using LedProjekt.App.Logging;
using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.Settings;

/// <summary>
/// File-backed store of named fan presets. Each preset holds a tick interval and a set of per-fan
/// profiles that can be loaded back as a <see cref="FanProfileSet"/>.
/// </summary>
/// <remarks>
/// Persisted at <c>%LocalAppData%\LedProjekt\fan-presets.json</c> by default. Names are matched
/// case-sensitively after trimming. Sorting is for deterministic display order only.
/// </remarks>
public sealed class FanPresetStore
{
    /// <summary>
    /// Property names are camelCase, enums are written as their names, and null members are left
    /// out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented       = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters          = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private sealed class FanPresetFileDto
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// Preset names are case-sensitive keys. ListNames sorts ignoring case, so two names that
        /// differ only in case are both listed.
        /// </summary>
        public Dictionary<string, FanPresetDto> Presets { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class FanPresetDto
    {
        public int TickIntervalMs { get; set; } = 1000;
        public Dictionary<string, FanProfileDto> Profiles { get; set; } = new();
    }

    public string FilePath { get; }

    /// <summary>
    /// Uses the same LedProjekt folder under the user's local data folder as the fan-profiles file.
    /// </summary>
    public FanPresetStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "LedProjekt"))
    {
    }

    public FanPresetStore(string directory)
    {
        // Creates the folder when the store is built. If it cannot be created, the constructor
        // throws.
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "fan-presets.json");
    }

    /// <summary>All preset names, case-insensitively sorted for stable dropdown ordering.</summary>
    public IReadOnlyList<string> ListNames()
    {
        var file = LoadFile() ?? new FanPresetFileDto();
        return file.Presets.Keys
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the preset by name as a <see cref="FanProfileSet"/> with the controller enabled.
    /// Returns <c>null</c> when the name is blank or not found.
    /// </summary>
    public FanProfileSet? Load(string name)
    {
        // A blank name returns null without reading the file.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var file = LoadFile();
        if (file is null || !file.Presets.TryGetValue(name.Trim(), out var dto)) return null;
        var profiles = new Dictionary<string, FanProfile>(StringComparer.Ordinal);
        foreach (var (fanId, prof) in dto.Profiles)
            profiles[fanId] = prof.ToModel(fanId);
        // A preset stores no version or enabled flag, so a loaded preset always has the controller
        // enabled. A tick interval of zero or less becomes 1000 ms.
        return new FanProfileSet(
            Version: FanProfileSet.CurrentVersion,
            ControllerEnabled: true,
            TickIntervalMs: dto.TickIntervalMs <= 0 ? 1000 : dto.TickIntervalMs,
            Profiles: profiles);
    }

    /// <summary>Returns false when the file could not be read or written; the failure is logged.</summary>
    public bool Save(string name, FanProfileSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var key = name?.Trim();
        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("Preset name must not be empty.", nameof(name));

        // An unreadable file is left as it is, so its presets are not overwritten.
        var file = LoadFile();
        if (file is null) return false;
        // Replaces any preset stored under the same trimmed name.
        file.Presets[key] = new FanPresetDto
        {
            TickIntervalMs = set.TickIntervalMs,
            Profiles       = set.Profiles.ToDictionary(kv => kv.Key, kv => FanProfileDto.FromModel(kv.Value)),
        };
        // SaveFile logs failures instead of throwing and reports them as false.
        return SaveFile(file);
    }

    public bool Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var file = LoadFile();
        // The file is rewritten only when a preset was actually removed.
        if (file is null || !file.Presets.Remove(name.Trim())) return false;
        SaveFile(file);
        return true;
    }

    private FanPresetFileDto? LoadFile()
    {
        // A missing file counts as empty and is not logged.
        if (!File.Exists(FilePath)) return new FanPresetFileDto();
        try
        {
            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<FanPresetFileDto>(json, JsonOptions) ?? new FanPresetFileDto();
        }
        catch (Exception ex)
        {
            // An unreadable file reads as empty, and Save and Delete leave it unchanged.
            AppLogger.Warn($"Failed to load fan presets: {ex.Message} — treating as empty.");
            return null;
        }
    }

    private bool SaveFile(FanPresetFileDto file)
    {
        try
        {
            var json = JsonSerializer.Serialize(file, JsonOptions);
            AtomicFile.WriteAllText(FilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save fan presets: {ex.Message}", ex);
            return false;
        }
    }
}
