namespace LedProjekt.Core.Cpu;

/// <summary>
/// Eine Momentaufnahme eines einzelnen logischen Prozessors.
/// </summary>
/// <param name="Processor">Der Prozessor.</param>
/// <param name="LoadPercent">Auslastung in Prozent.</param>
/// <param name="IsParked">Der Kern ist geparkt.</param>
/// <param name="EffectiveMhz">
/// Effektiver MHz-Wert, wenn der Monitor ihn erhoben hat; sonst <c>null</c>.
/// </param>
public sealed record ProcessorSample(
    LogicalProcessor Processor,
    double           LoadPercent,
    bool             IsParked,
    double?          EffectiveMhz);
