namespace LedProjekt.Core.Capability;

/// <summary>
/// Sensorstand eines Erfassungszyklus. <see cref="Values"/> enthält
/// Core-Schlüssel als reines .NET-<see cref="double"/>; kein LHM-Typ.
/// </summary>
public sealed record SensorSnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyDictionary<string, double> Values)
{
    /// <summary>
    /// Leer-Start mit <see cref="DateTimeOffset.MinValue"/>
    /// (niemals „jetzt"): der Leerstart darf keine Daten als frisch
    /// ausgeben.
    /// </summary>
    public static SensorSnapshot Empty { get; } =
        new(DateTimeOffset.MinValue,
            new Dictionary<string, double>());
}
