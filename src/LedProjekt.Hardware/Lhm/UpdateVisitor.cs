using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Hardware.Lhm;

/// <summary>
/// Minimal <see cref="IVisitor"/> that recursively refreshes the full sensor
/// tree via <see cref="IHardware.Update"/>.
/// </summary>
internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        ArgumentNullException.ThrowIfNull(computer);
        // Traverse hands each top-level hardware node to VisitHardware.
        computer.Traverse(this);
    }

    public void VisitHardware(IHardware hardware)
    {
        ArgumentNullException.ThrowIfNull(hardware);

        // The parent is updated before its sub-hardware, and sub-hardware is reached through
        // Accept so it is updated in turn.
        hardware.Update();
        foreach (var sub in hardware.SubHardware)
        {
            sub.Accept(this);
        }
    }

    public void VisitSensor(ISensor sensor)
    {
        // Sensor values are read via .Value after Update; nothing to do here.
    }

    public void VisitParameter(IParameter parameter)
    {
        // Parameters need no refresh.
    }
}
