/*
 * Runs the Home Assistant MQTT bridge against a real in-process broker, with a client in Home
 * Assistant's place that records the last payload of every topic into _seen. Tests observe the
 * bridge through that dictionary: discovery configs under homeassistant/, the availability topic
 * t/status, and the light and fan-mode state topics. They also read LED colours on the simulated
 * OpenRGB server. Commands go the other way, published on the bridge's /set topics. SeenAsync
 * polls until the expected payload appears, since delivery is asynchronous.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using LedProjekt.App.HomeAssistant;
using LedProjekt.App.Settings;
using LedProjekt.Core.FanCurves;
using MQTTnet;
using MQTTnet.Server;
using OpenRGB.NET;

namespace LedProjekt.Tests.App;

/// <summary>
/// The bridge as App.OnStartup builds it over the stand-ins, after one discovery, against an in-process
/// broker on a free loopback port. A client in Home Assistant's place watches every topic. Each test
/// starts once the bridge reports itself connected, so no reconnect backoff comes into play.
/// </summary>
public sealed class HomeAssistantBridgeTests : IAsyncLifetime
{
    private const string Fan0 = "/lpc/simio/control/0";
    private const string Fan0Topic = "t/select/fan_lpc_simio_control_0";
    private readonly TestHost _host = new();
    /// <summary>
    /// Each test instance runs its own broker on a port from TestHost.FreePort.
    /// </summary>
    private readonly int _port = TestHost.FreePort();
    /// <summary>Last payload seen per topic.</summary>
    private readonly ConcurrentDictionary<string, string> _seen = new();
    private MqttServer _broker = null!;
    private IMqttClient _ha = null!;
    private HomeAssistantBridge _bridge = null!;

    public async Task InitializeAsync()
    {
        // The broker listens only on loopback, on the port that the bridge settings point at.
        _broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(_port).Build());
        // The broker is started before the bridge, so the bridge's first connection attempt finds
        // it.
        await _broker.StartAsync();
        await _host.DiscoverAsync();
        _bridge = new HomeAssistantBridge(_host.Detector, _host.OpenRgb, _host.AuraDirect, _host.Fans, _host.Sensors,
            Settings(_port), _host.Effects.Controller);
        _bridge.Start();
        // The status text is passed as the failure message, so a timeout shows what state the
        // bridge was in.
        Assert.True(await TestHost.WaitUntilAsync(() => _bridge.Status.StartsWith("Verbunden")), _bridge.Status);

        _ha = new MqttClientFactory().CreateMqttClient();
        _ha.ApplicationMessageReceivedAsync += e =>
        {
            // This runs in the client's receive handler while the tests poll, which is why _seen
            // is a concurrent dictionary. A null payload is stored as an empty string, the form
            // the removal checks look for.
            _seen[e.ApplicationMessage.Topic] = e.ApplicationMessage.ConvertPayloadToString() ?? "";
            return Task.CompletedTask;
        };
        await _ha.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", _port).Build());
        // The # filter subscribes to every topic, including discovery and the bridge's own command
        // topics.
        await _ha.SubscribeAsync("#");
    }

    public async Task DisposeAsync()
    {
        // The bridge is disposed first, while the broker can still take its last messages. A test
        // may already have disposed it.
        _bridge.Dispose();
        _ha.Dispose();
        await _broker.StopAsync();
        _broker.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// BaseTopic t is the prefix of every bridge topic the tests use. DeviceName appears in each
    /// discovery config's device block.
    /// </summary>
    private static HomeAssistantSettings Settings(int port) => new()
    {
        Enabled = true, BrokerHost = "127.0.0.1", BrokerPort = port, BaseTopic = "t", DeviceName = "Test-PC",
    };

    private Task PublishAsync(string topic, string payload) =>
        _ha.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());

    private Task<bool> SeenAsync(string topic, string payload) =>
        TestHost.WaitUntilAsync(() => _seen.TryGetValue(topic, out var p) && p == payload);

    /// <summary>
    /// These are the colours of the first two server devices, which the light tests expect to be
    /// painted.
    /// </summary>
    private Color[] OpenRgbColors() => _host.OpenRgbDevices()[..2].SelectMany(d => d.Colors).ToArray();

    [Fact]
    public async Task Start_PublishesDiscoveryAndOnline_StopPublishesOffline()
    {
        Assert.True(await SeenAsync("t/status", "online"));
        // The 14 configs are five lights (all, plus the four LED entries), four selects (three
        // headers plus the shared fan_mode) and five temperature sensors.
        Assert.True(await TestHost.WaitUntilAsync(() => _seen.Keys.Count(k => k.StartsWith("homeassistant/")) == 14));
        // Keys are cut down to component/node/object by removing the homeassistant/ prefix and the
        // /config suffix, then sorted.
        Assert.Equal(
        [
            "light/t/all", "light/t/led_0_0", "light/t/led_0_1", "light/t/led_1", "light/t/led_2",
            "select/t/fan_lpc_simio_control_0", "select/t/fan_lpc_simio_control_1", "select/t/fan_lpc_simio_control_2", "select/t/fan_mode",
            "sensor/t/temp_amdcpu_0_temperature_0", "sensor/t/temp_amdcpu_0_temperature_1", "sensor/t/temp_amdcpu_0_temperature_2",
            "sensor/t/temp_gpu_nvidia_0_temperature_0", "sensor/t/temp_lpc_simio_temperature_0",
        ], _seen.Keys.Where(k => k.StartsWith("homeassistant/")).Select(k => k["homeassistant/".Length..^"/config".Length]).Order());

        var light = JsonDocument.Parse(_seen["homeassistant/light/t/all/config"]).RootElement;
        // The short and long flash times, 2 and 10, are what LongFlash relies on when it sends
        // flash 10.
        Assert.Equal(("json", "t/light/all/set", "t/light/all/state", "t/status", 2, 10, "Blink"),
            (light.GetProperty("schema").GetString(), light.GetProperty("command_topic").GetString(),
             light.GetProperty("state_topic").GetString(), light.GetProperty("availability_topic").GetString(),
             light.GetProperty("flash_time_short").GetInt32(), light.GetProperty("flash_time_long").GetInt32(),
             light.GetProperty("effect_list")[0].GetString()));
        var select = JsonDocument.Parse(_seen["homeassistant/select/t/fan_mode/config"]).RootElement;
        // ManualFromSelect and MalformedCommands send option names from this same list to a
        // header's select.
        Assert.Equal(["Auto", "Target", "Manual", "Off", "BIOS"], select.GetProperty("options").EnumerateArray().Select(o => o.GetString()));
        var sensor = JsonDocument.Parse(_seen["homeassistant/sensor/t/temp_amdcpu_0_temperature_0/config"]).RootElement;
        Assert.Equal(("temperature", "°C", "Test-PC"), (sensor.GetProperty("device_class").GetString(),
            sensor.GetProperty("unit_of_measurement").GetString(), sensor.GetProperty("device").GetProperty("name").GetString()));

        // Disposing the bridge is the program's exit path, and it must publish offline on
        // t/status.
        _bridge.Dispose();

        Assert.True(await SeenAsync("t/status", "offline"));
        // At the program's exit the entities stay in Home Assistant, shown as unavailable.
        Assert.DoesNotContain(_seen, p => p.Key.StartsWith("homeassistant/") && p.Value == "");
    }

    [Fact]
    public async Task SavedSettingsWithoutLights_RemoveTheLightsAndPublishTheRestAgain()
    {
        bool IsConfig(string k) => k.StartsWith("homeassistant/");
        // The test waits for the full first set before clearing, so every config seen afterwards
        // comes from ApplySettings.
        Assert.True(await TestHost.WaitUntilAsync(() => _seen.Keys.Count(IsConfig) == 14));
        _seen.Clear();

        // As MainViewModel hands on the Home Assistant screen's save.
        _bridge.ApplySettings(Settings(_port) with { ExposeLights = false });

        // After the reapply, all 14 configs are back. Each light config carries an empty payload,
        // which removes that entity in Home Assistant, and every other config is non-empty.
        Assert.True(await TestHost.WaitUntilAsync(() =>
            _seen.Keys.Count(IsConfig) == 14 && _bridge.Status.StartsWith("Verbunden")
            && _seen.Where(p => IsConfig(p.Key)).All(p => (p.Value == "") == p.Key.StartsWith("homeassistant/light/"))));
        Assert.Equal(5, _seen.Keys.Count(k => k.StartsWith("homeassistant/light/")));
    }

    [Fact]
    public async Task SensorTemperature_IsPublishedAsState()
    {
        // The simulated CPU sensor's 45 °C is published with one decimal.
        Assert.True(await SeenAsync("t/sensor/temp_amdcpu_0_temperature_0/state", "45.0"));
    }

    [Fact]
    public async Task LightCommand_PaintsTheOpenRgbDevicesAndPublishesTheState()
    {
        // Before any command, each light reports OFF with no effect.
        Assert.True(await SeenAsync("t/light/led_1/state", """{"state":"OFF","effect":null}"""));

        // Sent to the all light, this command must also update each LED's own state topic.
        await PublishAsync("t/light/all/set", """{"state":"ON","color":{"r":255,"g":0,"b":0},"brightness":255}""");

        const string On = """{"state":"ON","brightness":255,"color":{"r":255,"g":0,"b":0},"color_mode":"rgb","effect":null}""";
        Assert.True(await SeenAsync("t/light/all/state", On));
        Assert.True(await SeenAsync("t/light/led_1/state", On));
        Assert.All(OpenRgbColors(), c => Assert.Equal(new Color(255, 0, 0), c));
    }

    [Fact]
    public async Task LongFlash_AsHomeAssistantSendsIt_PulsesThenSettlesOnTheColour()
    {
        var clock = Stopwatch.StartNew();

        await PublishAsync("t/light/all/set", """{"state":"ON","color":{"r":0,"g":0,"b":255},"flash":10}""");

        // The state arrives only after the flash, so its arrival time measures the flash: 4 × 2 ×
        // 150 ms + 150 ms = 1350 ms.
        Assert.True(await SeenAsync("t/light/all/state",
            """{"state":"ON","brightness":255,"color":{"r":0,"g":0,"b":255},"color_mode":"rgb","effect":null}"""));
        // A long flash runs 4 on/off pulses of 150 ms plus one settling interval; a short one ends after 750 ms.
        Assert.True(clock.ElapsedMilliseconds >= 1350, $"settled after {clock.ElapsedMilliseconds} ms");
        Assert.All(OpenRgbColors(), c => Assert.Equal(new Color(0, 0, 255), c));
    }

    [Fact]
    public async Task ManualFromSelect_SetsTheFanModeAndTurnsTheControllerOn()
    {
        // The controller starts disabled in a fresh host.
        Assert.False(_host.Fans.Profiles.ControllerEnabled);

        // The bridge answers the header's /set command by echoing the new mode on /state.
        await PublishAsync(Fan0Topic + "/set", "Manual");

        Assert.True(await SeenAsync(Fan0Topic + "/state", "Manual"));
        Assert.Equal(FanMode.Manual, _host.Fans.GetProfile(Fan0).Mode);
        Assert.True(_host.Fans.Profiles.ControllerEnabled);
        Assert.True(_host.Fans.IsRunning);
    }

    [Fact]
    public async Task MalformedCommands_AreIgnoredAndTheBridgeKeepsServing()
    {
        var before = _host.Fans.GetProfile(Fan0).Mode;

        // Three commands go out in order: truncated JSON, an option the select doesn't list, and a
        // valid one for the next header. The valid one's echo is the marker the test waits on.
        await PublishAsync("t/light/all/set", """{"state":""");
        await PublishAsync(Fan0Topic + "/set", "Turbo");
        await PublishAsync("t/select/fan_lpc_simio_control_1/set", "Off");

        Assert.True(await SeenAsync("t/select/fan_lpc_simio_control_1/state", "Off"));
        Assert.Equal(before, _host.Fans.GetProfile(Fan0).Mode);
        // The light state is still the initial OFF, so the broken JSON changed nothing.
        Assert.Equal("""{"state":"OFF","effect":null}""", _seen["t/light/all/state"]);
        Assert.StartsWith("Verbunden", _bridge.Status);
    }

    [Fact]
    public async Task ConnectionTest_SucceedsAgainstTheBrokerAndFailsWhereNoneListens()
    {
        // The timeout bounds both connection attempts, so the failing one can't hang the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        Assert.Equal((true, "Verbindung erfolgreich."), await HomeAssistantBridge.TestConnectionAsync(Settings(_port), cts.Token));
        // A fresh free port has no broker behind it, so this attempt must fail and explain why.
        var (ok, message) = await HomeAssistantBridge.TestConnectionAsync(Settings(TestHost.FreePort()), cts.Token);
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
    }
}
