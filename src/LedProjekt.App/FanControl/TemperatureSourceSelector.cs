namespace LedProjekt.App.FanControl;

/// <summary>
/// Picks the default temperature source for a fan curve: the GPU core sensor for a GPU fan, the
/// CPU package/Tctl sensor for every other fan.
/// </summary>
public static class TemperatureSourceSelector
{
    /// <summary>A candidate sensor as offered in the curve-source dropdown.</summary>
    public sealed record TempSensor(string Id, string Name);

    /// <summary>
    /// Only hardware sensors are matched (by id, so virtual or synthetic entries with a CPU/GPU
    /// name never win); within them the preferred name comes first, then any sensor of that part.
    /// Without one the adaptive hottest-component option is taken if offered, else null.
    /// </summary>
    public static string? PickForFan(List<TempSensor> sensors, bool isGpu)
    {
        ArgumentNullException.ThrowIfNull(sensors);
        var candidates = sensors.Where(s => s.Id.Contains("/temperature/", StringComparison.Ordinal) &&
            (isGpu
                ? s.Id.StartsWith("/gpu", StringComparison.Ordinal)
                : s.Id.StartsWith("/amdcpu/", StringComparison.Ordinal) || s.Id.StartsWith("/intelcpu/", StringComparison.Ordinal)))
            .ToList();
        string[] preferred = isGpu ? ["GPU Core"] : ["Tctl", "Package"];

        var pick = candidates.FirstOrDefault(s => preferred.Any(p => s.Name.Contains(p, StringComparison.OrdinalIgnoreCase)))
                   ?? candidates.FirstOrDefault()
                   ?? sensors.FirstOrDefault(s => s.Id == FanController.AdaptiveSensorId);
        return pick?.Id;
    }
}
