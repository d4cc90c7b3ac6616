namespace LedProjekt.App.ViewModels;

/// <summary>Ziel einer Lüfter-Kurve: ein Temperatursensor, nach dem eine Kurve gesteuert werden kann
/// (z. B. GPU-Hotspot, VRM, CPU-Package …).</summary>
public sealed record TempSensorOption(string Id, string Name, double? CurrentValue)
{
    /// <summary>Anzeige im Kurven-Ziel-Dropdown, inkl. aktuellem Wert.</summary>
    public string DisplayName => CurrentValue is { } v ? $"{Name} ({v:F1}°C)" : Name;
}
