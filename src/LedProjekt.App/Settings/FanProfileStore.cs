using System.IO;
using System.Text.Json;
using LedProjekt.App.Logging;
using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.Settings;

/// <summary>DTO for <see cref="FanCalibration"/> persisted in the fan-profiles file.</summary>
internal sealed class FanCalibrationDto
{
    public List<CalibrationPointDto> Points { get; set; } = new();
    public double MinStartPercent { get; set; }
    public DateTimeOffset MeasuredAt { get; set; }

    /// <summary>
    /// Calibration points are copied in the order they were stored. Nothing sorts them here.
    /// </summary>
    public FanCalibration ToModel() =>
        new(Points.Select(p => new CalibrationPoint(p.DutyPercent, p.Rpm)).ToList(),
            MinStartPercent, MeasuredAt);

    public static FanCalibrationDto FromModel(FanCalibration c) => new()
    {
        Points          = c.Points.Select(p => new CalibrationPointDto { DutyPercent = p.DutyPercent, Rpm = p.Rpm }).ToList(),
        MinStartPercent = c.MinStartPercent,
        MeasuredAt      = c.MeasuredAt,
    };
}

/// <summary>DTO for a single point on the duty→RPM calibration curve.</summary>
internal sealed class CalibrationPointDto
{
    public double DutyPercent { get; set; }
    public double Rpm { get; set; }
}

/// <summary>DTO for <see cref="FanProfile"/> persisted in the fan-profiles file.</summary>
internal sealed class FanProfileDto
{
    /// <summary>
    /// These initial values stay in place for any member missing from the JSON, for example older
    /// files without TargetTempC.
    /// </summary>
    public FanMode Mode { get; set; } = FanMode.Auto;
    public double ManualPercent { get; set; } = 50;
    public double TargetTempC { get; set; } = 75;
    public FanCurveDto Curve { get; set; } = new();
    public string? TempSensorId { get; set; }
    public string? CustomLabel { get; set; }
    /// <summary>
    /// Tuning and Calibration are optional. When they are null, they are left out of the file.
    /// </summary>
    public FanTuningDto? Tuning { get; set; }
    public FanCalibrationDto? Calibration { get; set; }
    public bool UseRpmCurve { get; set; }

    /// <summary>
    /// FanId comes from the dictionary key, not from the DTO. TargetTempC is clamped to 30–100, so
    /// 120 loads as 100 and 20 loads as 30. Tuning passes through Sanitized, and curve points keep
    /// their stored order.
    /// </summary>
    public FanProfile ToModel(string fanId) => new(
        FanId: fanId,
        Mode: Mode,
        Curve: new FanCurve(Curve.Points.Select(pt => new CurvePoint(pt.TempC, pt.FanPercent)).ToList(), Curve.HysteresisPercent),
        TempSensorId: TempSensorId,
        ManualPercent: ManualPercent,
        CustomLabel: CustomLabel,
        Tuning: Tuning?.ToModel().Sanitized(),
        TargetTempC: Math.Clamp(TargetTempC, 30, 100),
        Calibration: Calibration?.ToModel(),
        UseRpmCurve: UseRpmCurve);

    /// <summary>
    /// TargetTempC is written unclamped. Clamping happens only in ToModel.
    /// </summary>
    public static FanProfileDto FromModel(FanProfile p) => new()
    {
        Mode          = p.Mode,
        ManualPercent = p.ManualPercent,
        TargetTempC   = p.TargetTempC,
        Calibration   = p.Calibration != null ? FanCalibrationDto.FromModel(p.Calibration) : null,
        UseRpmCurve   = p.UseRpmCurve,
        TempSensorId  = p.TempSensorId,
        CustomLabel   = p.CustomLabel,
        Curve         = new FanCurveDto
        {
            Points = p.Curve.Points.Select(pt => new CurvePointDto { TempC = pt.TempC, FanPercent = pt.FanPercent }).ToList(),
            HysteresisPercent = p.Curve.HysteresisPercent,
        },
        Tuning        = p.Tuning        != null ? FanTuningDto.FromModel(p.Tuning)        : null,
    };
}

/// <summary>DTO for <see cref="FanTuning"/> persisted in the fan-profiles file.</summary>
internal sealed class FanTuningDto
{
    public double TempHysteresisC { get; set; } = 2.0;
    public double TempSmoothingSeconds { get; set; } = 3.0;
    public double RampUpPercentPerSecond { get; set; }
    public double RampDownPercentPerSecond { get; set; } = 10.0;
    public double MinPercent { get; set; }
    public double MaxPercent { get; set; } = 100;
    public bool ZeroRpmEnabled { get; set; }
    /// <summary>Full-duty kick applied on idle→spinning transitions. Default 30%.</summary>
    public double SpinUpPercent { get; set; } = 30;
    /// <summary>How long the spin-up kick lasts. Default 1 s.</summary>
    public double SpinUpSeconds { get; set; } = 1.0;

    /// <summary>
    /// Arguments are positional and must follow FanTuning's parameter order. Most are doubles, so
    /// swapping two of them still compiles.
    /// </summary>
    public FanTuning ToModel() => new(TempHysteresisC, TempSmoothingSeconds, RampUpPercentPerSecond, RampDownPercentPerSecond, MinPercent, MaxPercent, ZeroRpmEnabled, SpinUpPercent, SpinUpSeconds);

    public static FanTuningDto FromModel(FanTuning t) => new()
    {
        TempHysteresisC         = t.TempHysteresisC,
        TempSmoothingSeconds    = t.TempSmoothingSeconds,
        RampUpPercentPerSecond  = t.RampUpPercentPerSecond,
        RampDownPercentPerSecond = t.RampDownPercentPerSecond,
        MinPercent              = t.MinPercent,
        MaxPercent              = t.MaxPercent,
        ZeroRpmEnabled          = t.ZeroRpmEnabled,
        SpinUpPercent           = t.SpinUpPercent,
        SpinUpSeconds           = t.SpinUpSeconds,
    };
}

/// <summary>DTO for <see cref="FanCurve"/> persisted in the fan-profiles file.</summary>
internal sealed class FanCurveDto
{
    public List<CurvePointDto> Points { get; set; } = new();
    /// <summary>
    /// A curve without a stored hysteresis loads with 3.
    /// </summary>
    public double HysteresisPercent { get; set; } = 3;
}

/// <summary>DTO for a single <see cref="CurvePoint"/> persisted in the fan-profiles file.</summary>
internal sealed class CurvePointDto
{
    public double TempC { get; set; }
    public double FanPercent { get; set; }
}

/// <summary>
/// JSON persistence for the fan-controller profiles. Stored under
/// <c>%LocalAppData%\LedProjekt\fan-profiles.json</c> by default; tests can point at a temp path
/// via the optional constructor parameter.
/// </summary>
/// <remarks>
/// Schema is versioned via the <c>Version</c> field so future breaking changes can be migrated
/// without blowing away user data. <see cref="Save"/> and <see cref="Load"/> swallow exceptions and
/// log instead — the app should still come up if the file is unreadable or unwritable, just without
/// persistence for this session.
/// </remarks>
public sealed class FanProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented       = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters          = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>Wire DTO: strictly the versioned profile-set shape, no extra fields added here.</summary>
    private sealed class FanProfileSetDto
    {
        /// <summary>
        /// Version is read back as stored. Load does no migration.
        /// </summary>
        public int  Version           { get; set; } = 1;
        /// <summary>
        /// A file without this member loads with the controller disabled.
        /// </summary>
        public bool ControllerEnabled { get; set; }
        public int  TickIntervalMs    { get; set; } = 1000;
        public Dictionary<string, FanProfileDto> Profiles { get; set; } = new();
    }

    public string FilePath { get; }

    /// <param name="filePath">
    /// Optional override for the persistence path. <c>null</c> uses
    /// <c>%LocalAppData%\LedProjekt\fan-profiles.json</c>. Tests pass a temp path.
    /// </param>
    public FanProfileStore(string? filePath = null)
    {
        FilePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LedProjekt",
            "fan-profiles.json");

        // GetFullPath ensures the path has a directory part. For a bare "x.json", GetDirectoryName
        // returns an empty string, and CreateDirectory would throw on it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
    }

    public FanProfileSet Load()
    {
        // A missing file returns the empty set without logging.
        if (!File.Exists(FilePath))
            return FanProfileSet.Empty;

        try
        {
            var json = File.ReadAllText(FilePath);
            var data = JsonSerializer.Deserialize<FanProfileSetDto>(json, JsonOptions);
            // A file containing only the JSON literal null deserializes to null.
            if (data == null) return FanProfileSet.Empty;

            var profiles = new Dictionary<string, FanProfile>(StringComparer.Ordinal);
            // Keys are copied into a dictionary with an ordinal comparer, so fan ids are matched
            // case-sensitively.
            foreach (var (key, dto) in data.Profiles)
                profiles[key] = dto.ToModel(key);
            return new FanProfileSet(
                Version: data.Version,
                ControllerEnabled: data.ControllerEnabled,
                TickIntervalMs: data.TickIntervalMs <= 0 ? 1000 : data.TickIntervalMs,
                Profiles: profiles);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Failed to load fan profiles: {ex.Message} — using empty set.");
            return FanProfileSet.Empty;
        }
    }

    public void Save(FanProfileSet set)
    {
        // This check runs outside the try, so a null set throws instead of being logged.
        ArgumentNullException.ThrowIfNull(set);

        try
        {
            var data = new FanProfileSetDto
            {
                Version           = set.Version,
                ControllerEnabled = set.ControllerEnabled,
                TickIntervalMs    = set.TickIntervalMs,
                Profiles          = set.Profiles.ToDictionary(kv => kv.Key, kv => FanProfileDto.FromModel(kv.Value)),
            };

            var json = JsonSerializer.Serialize(data, JsonOptions);
            AtomicFile.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save fan profiles: {ex.Message}", ex);
        }
    }
}
