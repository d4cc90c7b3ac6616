namespace LedProjekt.Core.Capability;

/// <summary>
/// Neutraler Träger. Er weiß, dass es
/// LEDs, Fans und Sensoren gibt, unabhängig davon, welcher Provider sie
/// geliefert hat.
/// </summary>
public sealed record CapabilityMatrix(
    IReadOnlyList<LedDevice> Leds,
    IReadOnlyList<FanChannel> Fans,
    IReadOnlyList<SensorChannel> Sensors)
{
    /// <summary>
    /// Shared instance with empty lists, so every Has* property is false.
    /// </summary>
    public static CapabilityMatrix Empty { get; } = new([], [], []);

    public bool HasLeds => Leds.Count > 0;

    public bool HasAnyFans => Fans.Count > 0;

    /// <summary>
    /// Read-only fans still make HasAnyFans true; this is true only if one accepts writes.
    /// </summary>
    public bool HasWritableFans => Fans.Any(c => c.IsWritable);

    public bool HasTemperatureSensors =>
        Sensors.Any(c => c.Kind == SensorKind.Temperature);
}
