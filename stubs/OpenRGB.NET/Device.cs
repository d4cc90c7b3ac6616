// Stand-in for the OpenRGB SDK data types: controller records as the simulated server in
// OpenRgbClient.cs hands them out. Only the members LedProjekt reads are present.
namespace OpenRGB.NET;

[Flags]
public enum ModeFlags
{
    None = 0,
    HasPerLedColor = 1,
}

public readonly record struct Color(byte R, byte G, byte B);

public sealed class Led
{
    public string Name { get; internal set; } = "";
}

public sealed class Mode
{
    public string Name { get; internal set; } = "";
    public ModeFlags Flags { get; internal set; }
}

public sealed class Zone
{
    public string Name { get; internal set; } = "";
    public uint LedCount { get; internal set; }
    public uint LedsMax { get; internal set; }
}

/// <summary>One controller. Leds and Colors run zone by zone, in zone order.</summary>
public sealed class Device
{
    public string Name { get; internal set; } = "";
    public string Vendor { get; internal set; } = "";
    public Mode[] Modes { get; internal set; } = [];
    public int ActiveModeIndex { get; internal set; }
    public Zone[] Zones { get; internal set; } = [];
    public Led[] Leds { get; internal set; } = [];
    public Color[] Colors { get; internal set; } = [];

    /// <summary>Deep copy, as a client receives a fresh record from the server on every request.</summary>
    internal Device Copy() => new()
    {
        Name = Name,
        Vendor = Vendor,
        Modes = Modes.Select(m => new Mode { Name = m.Name, Flags = m.Flags }).ToArray(),
        ActiveModeIndex = ActiveModeIndex,
        Zones = Zones.Select(z => new Zone { Name = z.Name, LedCount = z.LedCount, LedsMax = z.LedsMax }).ToArray(),
        Leds = Leds.Select(l => new Led { Name = l.Name }).ToArray(),
        Colors = (Color[])Colors.Clone(),
    };
}
