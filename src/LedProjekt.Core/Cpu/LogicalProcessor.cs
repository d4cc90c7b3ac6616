/*
 * Identifies logical processors by group and number, and lists them per physical core.
 */
namespace LedProjekt.Core.Cpu;

public readonly record struct LogicalProcessor(ushort Group, byte Number)
{
    /// <summary>
    /// Counts 64 slots per group, so group 1, number 3 gives 67.
    /// </summary>
    public int GlobalIndex => Group * 64 + Number;

    public string Describe(bool multiGroup)
        => multiGroup ? $"G{Group}:CPU {Number}" : $"CPU {Number}";
}

public sealed record PhysicalCore(
    int Index,
    IReadOnlyList<LogicalProcessor> LogicalProcessors);
