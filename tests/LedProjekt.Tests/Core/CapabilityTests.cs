/*
 * Table tests for small pure helpers in Core. They cover fan names from hardware ids, the filter
 * for static limit registers, virtual sensors that combine other readings, and the IP allow list.
 * The allow list is shared and parsed once from CIDR and bare-address entries; other tests build
 * their own to cover rejected entries and behaviour when it is empty.
 */
using System.Net;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Net;

namespace LedProjekt.Tests.Core;

public class CapabilityTests
{
    [Theory]
    [InlineData("lpc/nct6798d/control/2", "", "System Fan 2")]
    [InlineData("lpc/nct6798d/fan", "Fan #3", "System Fan 2")]    // #n is one-based
    [InlineData("/gpu-nvidia/0/control/1", "", "GPU Fan 1")]
    [InlineData("lpc/x/fan", "GPU Fan", "GPU Fan")]               // GPU by raw name, no index
    [InlineData("lpc/x/fan", "Pump", "CPU Fan")]                  // no index at all
    public void FanName_FromChannelIndexAndGpuMarker(string id, string raw, string expected)
        => Assert.Equal(expected, FanNameFormatter.Friendly(id, raw));

    [Theory]
    [InlineData("CPU Package Tj Max", true)]
    [InlineData("CPU Package", false)]
    [InlineData("", false)]
    public void RegisterFilter_DropsStaticLimitRegisters(string name, bool expected)
        => Assert.Equal(expected, SensorRegisterFilter.IsStaticRegister(name));

    /// <summary>
    /// Shared by the virtual sensor tests; "missing" is deliberately absent.
    /// </summary>
    private static readonly Dictionary<string, double> Readings = new() { ["a"] = 60, ["b"] = 70 };

    [Theory]
    [InlineData(VirtualSensorOp.Max, 72)]
    [InlineData(VirtualSensorOp.Min, 62)]
    [InlineData(VirtualSensorOp.Average, 67)]
    public void VirtualSensor_AggregatesPresentSourcesPlusOffset(VirtualSensorOp op, double expected)
    {
        // Sources absent from Readings are skipped. Max is 70+2 = 72, min 60+2 = 62, average
        // (60+70)/2+2 = 67.
        var def = new VirtualSensorDef(VirtualSensorDef.NewId(), "v", op, ["a", "missing", "b"], 2);
        Assert.Equal(expected, def.Evaluate(Readings));
    }

    [Fact]
    public void VirtualSensor_NullWhenNoSourcePresent()
        => Assert.Null(new VirtualSensorDef("/virtual/x", "v", VirtualSensorOp.Max, ["gone"], 2).Evaluate(Readings));

    /// <summary>
    /// The last entry has surrounding spaces, which the parser must trim.
    /// </summary>
    private static readonly IpAllowList Allow = new(["192.168.1.0/24", "172.16.16.0/20", "fd00::/8", " 10.0.0.5 "]);

    [Theory]
    [InlineData("192.168.1.77", true)]
    [InlineData("192.168.2.1", false)]
    [InlineData("172.16.31.255", true)]   // /20: partial byte masked
    [InlineData("172.16.32.0", false)]
    [InlineData("10.0.0.5", true)]        // bare address is /32
    [InlineData("fd12::1", true)]
    [InlineData("fe80::1", false)]
    [InlineData("::ffff:192.168.1.9", true)]
    public void AllowList_MatchesPrefixPerFamily(string address, bool expected)
        => Assert.Equal(expected, Allow.Contains(IPAddress.Parse(address)));

    [Fact]
    public void AllowList_RejectsBadEntriesAndFailsClosed()
    {
        // /33 is out of range for IPv4 but valid for IPv6. Rejected entries keep their raw text,
        // with null shown as "<null>".
        var list = new IpAllowList(["192.168.1.0/33", "fd00::/33", "10.0.0.0/x", "nonsense", " ", null!]);
        Assert.Equal(["fd00::/33"], list.Accepted);
        Assert.Equal(["192.168.1.0/33", "10.0.0.0/x", "nonsense", " ", "<null>"], list.Rejected);

        var bad = new IpAllowList(["300.1.1.1"]);
        Assert.True(bad.IsEmpty);
        // With no accepted entries, Contains admits nothing, not even loopback.
        Assert.False(bad.Contains(IPAddress.Loopback));
        // An IPv4 /0 entry must not admit IPv6 clients.
        Assert.False(new IpAllowList(["0.0.0.0/0"]).Contains(IPAddress.IPv6Loopback));
    }
}
