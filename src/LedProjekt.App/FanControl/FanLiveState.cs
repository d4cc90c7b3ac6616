using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.FanControl;

/// <summary>
/// Was die Fan-Karte im Fans-Screen anzeigt — eine pro Fan, frisch nach jedem
/// RPM-Poll und jedem Setter-Apply. Reflektiert "was ist gerade AKTIV"
/// (aus dem Effective-Config-Preview), nicht was eingespeist werden WILL,
/// und nicht was der FanController halten will. Diese Differenz ist exakt
/// die Info die der User am Tablet braucht.
/// </summary>
public sealed record FanLiveState(
    string FanId,
    string FanName,
    FanMode AppliedMode,
    double AppliedPercent,
    int? CurrentRpm,
    double? SourceTempC,
    string? SourceTempSensorId,
    DateTimeOffset TimestampUtc,
    double? TargetPercent = null
);
