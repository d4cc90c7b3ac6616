/*
 * Exercises the App's HTTP API end to end. Each test lets TestHost run one discovery and start the
 * API, then sends requests through SendAsync and checks the JSON reply. The fan and effect tests
 * first put the live controllers into a known state and then read it back through api/state, so
 * the endpoint is checked against the host's own objects rather than fixed data.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LedProjekt.Core.FanCurves;
using OpenRGB.NET;

namespace LedProjekt.Tests.App;

/// <summary>Each test gets the App's wiring after one discovery, with the API started on its own port.</summary>
public sealed class ApiServerTests : IAsyncLifetime
{
    private readonly TestHost _host = new();
    private HttpClient _api = null!;

    public async Task InitializeAsync()
    {
        // Discovery runs before the API starts, so the API starts over the results of a finished
        // discovery.
        await _host.DiscoverAsync();
        _api = _host.StartApi();
    }

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _api.SendAsync(request);
        // Every reply is parsed as JSON here, errors included. A body that isn't JSON makes the
        // test throw instead of reaching its asserts.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task State_ReportsDevicesLiveSensorsFansAndWhyCpuIsUnavailable()
    {
        const string Header0 = "/lpc/simio/control/0";
        _host.Fans.UpdateProfile(new FanProfile(Header0, FanMode.Manual, null, null, ManualPercent: 40));
        _host.Fans.Start();
        // Waiting until the loop has produced a snapshot keeps the single fan row checked below
        // from racing the controller's first tick.
        Assert.True(await TestHost.WaitUntilAsync(() => _host.Fans.SnapshotStates().Count > 0));

        var (status, state) = await SendAsync(HttpMethod.Get, "api/state");

        Assert.Equal(HttpStatusCode.OK, status);
        // The two zones of OpenRGB controller 0 appear as 0:0 and 0:1, and the other entries
        // appear by bare index.
        Assert.Equal(["0:0", "0:1", "1", "2"], state.GetProperty("leds").EnumerateArray().Select(d => d.GetProperty("id").GetString()));
        var sensors = state.GetProperty("sensors").EnumerateArray().ToList();
        Assert.Equal(13, sensors.Count);
        Assert.All(sensors, s => Assert.Equal(JsonValueKind.Number, s.GetProperty("value").ValueKind));
        Assert.Equal(45, sensors.Single(s => s.GetProperty("id").GetString() == "/amdcpu/0/temperature/0").GetProperty("value").GetDouble());
        var fan = Assert.Single(state.GetProperty("fans").EnumerateArray());
        Assert.Equal((Header0, "Manual", 40.0),
            (fan.GetProperty("fanId").GetString(), fan.GetProperty("appliedMode").GetString(), fan.GetProperty("appliedPercent").GetDouble()));
        Assert.False(state.GetProperty("effectRunning").GetBoolean());
        var cpu = state.GetProperty("cpu");
        Assert.False(cpu.GetProperty("available").GetBoolean());
        Assert.False(string.IsNullOrWhiteSpace(_host.Ccd.UnavailableReason));
        // The API's reason must match the host's own text, not some fixed message.
        Assert.Equal(_host.Ccd.UnavailableReason, cpu.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task FxStart_PaintsTheOpenRgbDevicesUntilStopped()
    {
        var (status, started) = await SendAsync(HttpMethod.Post, "api/fx/start", """{"effect":"Static","color":"#00FF80"}""");

        Assert.Equal(HttpStatusCode.OK, status);
        // The effect name comes back lower-case, although the request sent Static. The device
        // count of 4 equals the four LED entries listed by api/state.
        Assert.Equal(("static", 4, true),
            (started.GetProperty("effect").GetString(), started.GetProperty("devices").GetInt32(), started.GetProperty("running").GetBoolean()));
        Assert.True(await TestHost.WaitUntilAsync(() =>
            _host.OpenRgbDevices()[..2].All(d => d.Colors.All(c => c == new Color(0, 255, 128)))));
        Assert.True((await SendAsync(HttpMethod.Get, "api/state")).Body.GetProperty("effectRunning").GetBoolean());

        var (stopStatus, stopped) = await SendAsync(HttpMethod.Post, "api/fx/stop");

        Assert.Equal(HttpStatusCode.OK, stopStatus);
        Assert.False(stopped.GetProperty("running").GetBoolean());
        Assert.False((await SendAsync(HttpMethod.Get, "api/state")).Body.GetProperty("effectRunning").GetBoolean());
    }

    [Fact]
    public async Task FxStart_UnknownEffectIsRejectedAndNothingRuns()
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "api/fx/start", """{"effect":"strobe"}""");

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("unknown effect 'strobe'", body.GetProperty("error").GetString());
        // The rejected request must leave the effect runner idle.
        Assert.False(_host.Effects.IsRunning);
    }

    [Fact]
    public async Task UnknownPath_IsNotFound()
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "api/nope");

        Assert.Equal(HttpStatusCode.NotFound, status);
        // Unknown routes also answer with a JSON error body, which SendAsync needs in order to
        // parse the reply at all.
        Assert.Equal("not found", body.GetProperty("error").GetString());
    }
}
