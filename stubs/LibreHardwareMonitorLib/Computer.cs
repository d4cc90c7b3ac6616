// Stand-in for the hardware-monitoring library: a simulated machine (CPU, GPU, memory, SSD and a
// motherboard whose SuperIO chip drives fan headers). Tests set sensor values through
// SimulatedSensor.Value; fan RPM follows the header's duty on each Update().
namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>Builds the simulated hardware tree for the enabled device groups.</summary>
    public void Open()
    {
        // Open builds a fixed simulated tree, and IsNetworkEnabled and IsControllerEnabled add
        // nothing, unlike LibreHardwareMonitor, which detects real devices for the enabled groups.
        Hardware.Clear();
        if (IsCpuEnabled)
        {
            Hardware.Add(new SimulatedHardware("Simulated CPU", HardwareType.Cpu,
            [
                new SimulatedSensor("Core (Tctl/Tdie)", SensorType.Temperature, 45f, "amdcpu", "0", "temperature", "0"),
                new SimulatedSensor("CCD1 (Tdie)", SensorType.Temperature, 44f, "amdcpu", "0", "temperature", "1"),
                new SimulatedSensor("CCD2 (Tdie)", SensorType.Temperature, 42f, "amdcpu", "0", "temperature", "2"),
                new SimulatedSensor("CPU Total", SensorType.Load, 10f, "amdcpu", "0", "load", "0"),
                new SimulatedSensor("Core #1", SensorType.Clock, 3600f, "amdcpu", "0", "clock", "1"),
                new SimulatedSensor("Package", SensorType.Power, 35f, "amdcpu", "0", "power", "0"),
            ]));
        }
        if (IsGpuEnabled)
        {
            Hardware.Add(new SimulatedHardware("Simulated GPU", HardwareType.GpuNvidia,
                [new SimulatedSensor("GPU Core", SensorType.Temperature, 40f, "gpu-nvidia", "0", "temperature", "0")]));
        }
        if (IsMemoryEnabled)
        {
            Hardware.Add(new SimulatedHardware("Simulated Memory", HardwareType.Memory,
                [new SimulatedSensor("Memory", SensorType.Temperature, 38f, "ram", "temperature", "0")]));
        }
        if (IsStorageEnabled)
        {
            Hardware.Add(new SimulatedHardware("Simulated SSD", HardwareType.Storage,
                [new SimulatedSensor("Temperature", SensorType.Temperature, 36f, "nvme", "0", "temperature", "0")]));
        }
        if (IsMotherboardEnabled)
        {
            var superIo = new SimulatedHardware("Simulated SuperIO", HardwareType.SuperIO,
                BuildSuperIoSensors("simio", headers: 3));
            Hardware.Add(new SimulatedHardware("Simulated Board", HardwareType.Motherboard, [], [superIo]));
        }
    }

    public void Close() => Hardware.Clear();

    public void Accept(IVisitor visitor)
    {
        ArgumentNullException.ThrowIfNull(visitor);
        visitor.VisitComputer(this);
    }

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware)
        {
            hardware.Accept(visitor);
        }
    }

    private static SimulatedSensor[] BuildSuperIoSensors(string chip, int headers)
    {
        var sensors = new List<SimulatedSensor>
        {
            new("Motherboard", SensorType.Temperature, 33f, "lpc", chip, "temperature", "0"),
        };
        for (int n = 0; n < headers; n++)
        {
            string name = $"Fan #{n + 1}";
            var control = new SimulatedSensor(name, SensorType.Control, null, "lpc", chip, "control", n.ToString());
            control.Control = new SimulatedControl(control, SimulatedControl.FirmwareDuty);
            sensors.Add(control);
            sensors.Add(new SimulatedSensor(name, SensorType.Fan, null, "lpc", chip, "fan", n.ToString())
            {
                DrivenBy = control,
            });
        }
        return sensors.ToArray();
    }
}

public sealed class SimulatedHardware : IHardware
{
    public SimulatedHardware(string name, HardwareType type, SimulatedSensor[] sensors, IHardware[]? subHardware = null)
    {
        Name = name;
        HardwareType = type;
        Sensors = sensors;
        SubHardware = subHardware ?? [];
    }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; }

    /// <summary>Fan sensors read their RPM from the duty of the header that drives them.</summary>
    public void Update()
    {
        // Update only recomputes fan RPM from the driving header's duty, so a duty of 40 gives 40
        // * 15 = 600 RPM. Other values stay as set, unlike the library, which rereads the
        // hardware.
        foreach (var sensor in Sensors.OfType<SimulatedSensor>())
        {
            if (sensor.DrivenBy?.Value is { } duty)
            {
                sensor.Value = duty * SimulatedControl.RpmPerPercent;
            }
        }
    }

    public void Accept(IVisitor visitor)
    {
        ArgumentNullException.ThrowIfNull(visitor);
        visitor.VisitHardware(this);
    }
}

public sealed class SimulatedSensor : ISensor
{
    public SimulatedSensor(string name, SensorType type, float? value, params string[] identifier)
    {
        Name = name;
        SensorType = type;
        Value = value;
        Identifier = new Identifier(identifier);
    }

    public SensorType SensorType { get; }
    public Identifier Identifier { get; }
    public string Name { get; }

    /// <summary>Settable so a test can feed the reading a job runs on.</summary>
    public float? Value { get; set; }

    public IControl? Control { get; internal set; }

    /// <summary>For a Fan sensor: the Control sensor whose duty sets its RPM.</summary>
    internal SimulatedSensor? DrivenBy { get; init; }
}

public sealed class SimulatedControl : IControl
{
    public const float FirmwareDuty = 40f;
    public const float RpmPerPercent = 15f;

    private readonly SimulatedSensor _sensor;
    private readonly float _firmwareDuty;

    internal SimulatedControl(SimulatedSensor sensor, float firmwareDuty)
    {
        _sensor = sensor;
        _firmwareDuty = firmwareDuty;
        _sensor.Value = firmwareDuty;
    }

    public void SetSoftware(float value) => _sensor.Value = value;

    /// <summary>
    /// SetDefault only restores the fixed duty given at construction, whereas the library hands the
    /// header back to firmware control.
    /// </summary>
    public void SetDefault() => _sensor.Value = _firmwareDuty;
}
