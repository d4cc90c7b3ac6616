// Stand-in for the hardware-monitoring library's public types: only the members the project's
// callers use. The machine behind them is simulated (see Computer.cs); no real chip is read.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Temperature,
    Fan,
    Control,
    Load,
    Voltage,
    Clock,
    Power,
}

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    Memory,
    Storage,
    Motherboard,
    SuperIO,
}

/// <summary>Path-shaped sensor identifier, e.g. "/lpc/simio/control/0".</summary>
public sealed class Identifier
{
    private readonly string _path;

    public Identifier(params string[] segments)
    {
        _path = "/" + string.Join('/', segments);
    }

    public override string ToString() => _path;
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IParameter
{
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    SensorType SensorType { get; }
    Identifier Identifier { get; }
    string Name { get; }
    float? Value { get; }
    IControl? Control { get; }
}

public interface IControl
{
    void SetSoftware(float value);
    void SetDefault();
}
