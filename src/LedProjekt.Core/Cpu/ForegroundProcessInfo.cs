using System.Collections.Generic;

namespace LedProjekt.Core.Cpu;

/// <summary>Der Vordergrundprozess — sein Name, seine Bindung und ob er im Vollbild läuft.</summary>
public sealed record ForegroundProcessInfo(
    int ProcessId,
    string ProcessName,
    IReadOnlyList<LogicalProcessor> AffinityProcessors,
    IReadOnlyList<LogicalProcessor> CpuSetProcessors,
    bool IsFullScreen);
