namespace LedProjekt.Core.Cpu;

/// <summary>
/// Wie viele der logischen Prozessoren eines Dies ein Prozess erreichen darf.
/// </summary>
public sealed record ProcessDieBinding(
    int CcdIndex,
    string Label,
    int AllowedProcessors,
    int TotalProcessors)
{
    /// <summary>True, wenn der Prozess alle logischen Prozessoren dieses Dies erreichen darf.</summary>
    public bool IsFullyAllowed => AllowedProcessors == TotalProcessors;

    /// <summary>True, wenn kein logischer Prozessor des Dies erreicht werden darf.</summary>
    public bool IsExcluded => AllowedProcessors == 0;
}
