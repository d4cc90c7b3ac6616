using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LedProjekt.Core.Capability;
using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.ViewModels;

/// <summary>
/// One fan channel's user view: live RPM, the editable label, and the
/// editable curve points for the secondary chart.
/// </summary>
public sealed partial class FanChannelViewModel : ObservableObject
{
    public FanChannelViewModel(FanChannel channel)
    {
        Channel = channel;
    }

    public FanChannel Channel { get; }
    public string Id => Channel.Id;
    public string Name => Channel.Name;
    public bool IsWritable => Channel.IsWritable;
    /// <summary>
    /// If the raw name is empty or whitespace, the Id is shown alone. For example, a RawName of
    /// "Fan #2" with Id "f2" gives "Fan #2  (f2)".
    /// </summary>
    public string RawName =>
        string.IsNullOrWhiteSpace(Channel.RawName) ? Channel.Id : $"{Channel.RawName}  ({Channel.Id})";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? customLabel;
    [ObservableProperty] private bool isEditingLabel;
    [ObservableProperty] private int? currentRpm;

    /// <summary>Current commanded percentage (set externally by the fan service).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamping))]
    private double? appliedPercent;

    /// <summary>Target percentage the service is ramping towards (set externally).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamping))]
    private double? targetPercent;

    /// <summary>True while the applied percentage is still ramping towards the target.</summary>
    public bool IsRamping => AppliedPercent is { } a && TargetPercent is { } t && Math.Abs(a - t) > 1.0;

    [ObservableProperty] private double? sourceTempC;
    /// <summary>
    /// Clearing the label or leaving it as whitespace falls back to the channel Name. DisplayName
    /// is notified through CustomLabel.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(CustomLabel) ? CustomLabel! : Name;

    /// <summary>Control mode: temp-curve, a fixed duty or target temperature.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualMode))]
    [NotifyPropertyChangedFor(nameof(IsTargetTempMode))]
    private FanMode mode = FanMode.Auto;
    /// <summary>
    /// This is notified through Mode, so it needs no backing field.
    /// </summary>
    public bool IsManualMode => Mode == FanMode.Manual;
    [ObservableProperty] private string? tempSensorId;
    [ObservableProperty] private double manualPercent = 50;
    [ObservableProperty] private double targetTempC = 75;

    public bool IsTargetTempMode => Mode == FanMode.TargetTemp;

    /// <summary>Measured RPM ↔ percent calibration; null until this header has been measured.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCalibration))]
    [NotifyPropertyChangedFor(nameof(CalibrationSummary))]
    private FanCalibration? calibration;

    // Only raised when the calibration actually changes (new measurement, edited point or
    // reset) — never continuously with the live poll, so the editable grid isn't rebuilt
    // while the user is typing into it.
    public bool HasCalibration => Calibration is { IsValid: true };

    /// <summary>
    /// Three states are distinguished here. A valid calibration gives start percent and max RPM. An
    /// invalid one means a measurement ran but got no tach signal. Null means no measurement has
    /// been done yet.
    /// </summary>
    public string CalibrationSummary => Calibration switch
    {
        { IsValid: true } c => $"Anlauf {c.MinStartPercent:F0}% · max {c.MaxRpm:F0} rpm",
        { } => "kein Tacho-Signal — Header leer oder Tacho-Kabel fehlt",
        _ => "noch nicht gemessen",
    };
    [ObservableProperty] private bool isCalibrating;

    [ObservableProperty] private bool useRpmCurve;

    [ObservableProperty] private string curvePresetName = "Default";

    /// <summary>Name of the active quick preset that produced the current curve/mode/tuning.</summary>
    [ObservableProperty] private string activeProfile = "Bios";

    [ObservableProperty] private bool isExpanded;
    [ObservableProperty] private bool isTesting;

    // ── Tuning (per-channel) ──
    [ObservableProperty] private double tempHysteresisC = 2;
    [ObservableProperty] private double tempSmoothingSeconds = 3;
    /// <summary>
    /// This defaults to 0, unlike ramp-down, which defaults to 10.
    /// </summary>
    [ObservableProperty] private double rampUpPercentPerSecond;
    [ObservableProperty] private double rampDownPercentPerSecond = 10;
    [ObservableProperty] private double minPercent;
    [ObservableProperty] private double maxPercent = 100;
    [ObservableProperty] private bool zeroRpmEnabled;
    [ObservableProperty] private double spinUpPercent = 30;
    public double SpinUpSeconds { get; set; } = 1;

    public ObservableCollection<CurvePointViewModel> CurvePoints { get; } = new();

    /// <summary>
    /// The raw editor values may be out of range or inconsistent. Sanitized() is applied before the
    /// tuning leaves the view model, so callers get a cleaned copy.
    /// </summary>
    public FanTuning BuildTuning() => new FanTuning(
        TempHysteresisC, TempSmoothingSeconds,
        RampUpPercentPerSecond, RampDownPercentPerSecond,
        MinPercent, MaxPercent,
        ZeroRpmEnabled, SpinUpPercent, SpinUpSeconds).Sanitized();

    public void LoadTuning(FanTuning tuning)
    {
        // Each assignment raises its own PropertyChanged, so observers may see a partly loaded
        // tuning between these lines.
        TempHysteresisC = tuning.TempHysteresisC;
        TempSmoothingSeconds = tuning.TempSmoothingSeconds;
        RampUpPercentPerSecond = tuning.RampUpPercentPerSecond;
        RampDownPercentPerSecond = tuning.RampDownPercentPerSecond;
        MinPercent = tuning.MinPercent;
        MaxPercent = tuning.MaxPercent;
        ZeroRpmEnabled = tuning.ZeroRpmEnabled;
        SpinUpPercent = tuning.SpinUpPercent;
        // SpinUpSeconds is a plain property, so setting it raises no change notification, unlike
        // the other tuning fields.
        SpinUpSeconds = tuning.SpinUpSeconds;
    }

    /// <summary>Build the live curve from CurvePoints; falls back to the drop-down preset when no rows exist.</summary>
    public FanCurve BuildCurve(double hysteresisPercent = 3) =>
        CurvePoints.Count > 0
            ? new FanCurve(CurvePoints.Select(p => new CurvePoint(p.TempC, p.FanPercent)).OrderBy(p => p.TempC).ToList(), hysteresisPercent)
            : CurvePresetName switch
            {
                "Silent" => FanCurve.Silent,
                "Performance" => FanCurve.Performance,
                _ => FanCurve.Default,
            };

    public void LoadCurvePoints(FanCurve curve)
    {
        // Clearing first means the grid shows exactly the loaded curve's points. Old rows are
        // never merged in.
        CurvePoints.Clear();
        foreach (var p in curve.Points)
            CurvePoints.Add(new CurvePointViewModel { TempC = p.TempC, FanPercent = p.FanPercent });
    }

    /// <summary>Move the whole curve/mode/tuning to a named quick preset.</summary>
    public void ApplyProfilePill(string profileName)
    {
        // Unknown profile names leave every setting and ActiveProfile untouched. A known preset
        // always sets Mode. Curve, preset name, tuning and sensor only change where the preset
        // supplies them, so other values carry over from the previous profile.
        var r = FanPillPreset.Resolve(profileName);
        if (r is null) return;
        Mode = r.Mode;
        if (r.CurvePresetName is { } preset) CurvePresetName = preset;
        // Loading explicit points makes BuildCurve ignore CurvePresetName from then on, because
        // BuildCurve only falls back to the named preset while CurvePoints is empty.
        if (r.Curve is not null) LoadCurvePoints(r.Curve);
        if (r.Tuning is not null) LoadTuning(r.Tuning);
        if (r.TempSensorOverride is { } sid) TempSensorId = sid;
        ActiveProfile = profileName;
    }
}
