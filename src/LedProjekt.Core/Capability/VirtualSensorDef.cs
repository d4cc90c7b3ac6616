namespace LedProjekt.Core.Capability;

/// <summary>How a virtual sensor aggregates its sources.</summary>
public enum VirtualSensorOp
{
    Max,
    Min,
    Average
}

/// <summary>
/// A user-defined sensor aggregated from other sensors' readings, plus a constant offset.
/// </summary>
public sealed record VirtualSensorDef(
    string Id,
    string Name,
    VirtualSensorOp Op,
    IReadOnlyList<string> SourceIds,
    double OffsetC)
{
    private const string Prefix = "/virtual/";

    public static string NewId() => Prefix + Guid.NewGuid().ToString("N");

    public static bool IsVirtualId(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Aggregates the sources present in <paramref name="values"/>; null when none is present.</summary>
    public double? Evaluate(IReadOnlyDictionary<string, double> values)
    {
        var present = SourceIds.Where(values.ContainsKey).Select(id => values[id]).ToList();
        if (present.Count == 0) return null;
        var aggregate = Op switch
        {
            VirtualSensorOp.Min => present.Min(),
            VirtualSensorOp.Average => present.Average(),
            _ => present.Max()
        };
        return aggregate + OffsetC;
    }
}
