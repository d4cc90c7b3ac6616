/*
 * Exercises HomeAssistantClient against a HomeAssistantStandIn server on a free local port,
 * sharing one token. Each test gets a fresh server and client through the constructor, and xUnit's
 * Dispose releases the client before the server. The tests check the connection test and the light
 * list. They check that colour, colour temperature and on/off writes reach the server's stored
 * light state. They also check how a wrong token and an unreachable host are reported.
 */
using System.Net;
using LedProjekt.App.HomeAssistant;
using LedProjekt.Stubs.HomeAssistantRest;

namespace LedProjekt.Tests.App;

/// <summary>
/// The Network screen's Home Assistant client against the REST stand-in. NetworkViewModel is not
/// built here: its lamps hold WPF Colors, which do not load on Linux.
/// </summary>
public sealed class NetworkTests : IDisposable
{
    private const string Token = "test-token";
    private const string Stehlampe = "light.stehlampe_wohnzimmer";
    private const string Kueche = "light.deckenlampe_kueche";
    /// <summary>
    /// Built per test instance, so no light state carries over between tests; the client in the
    /// constructor reads its Url.
    /// </summary>
    private readonly HomeAssistantStandIn _standIn = new(TestHost.FreePort(), Token);
    private readonly HomeAssistantClient _ha;

    public NetworkTests() => _ha = new HomeAssistantClient(_standIn.Url, Token);

    public void Dispose()
    {
        _ha.Dispose();
        _standIn.Dispose();
    }

    [Fact]
    public async Task Connect_TestsTheApiAndListsTheLightsWithoutTheOwnOne()
    {
        // The tuple is (reachable, message); default passes CancellationToken.None.
        Assert.Equal((true, "API erreichbar"), await _ha.TestAsync(default));

        // The expected list is sorted by entity id rather than by name, with each light's state,
        // capability and Kelvin range. The test name says the app's own light is absent from it.
        Assert.Equal(
        [
            new HaLight(Kueche, "Deckenlampe Küche", "off", HaLightCapability.ColorTemp, 2700, 6500),
            new HaLight("light.flurlicht", "Flurlicht", "off", HaLightCapability.Dimmable, 2000, 6500),
            new HaLight(Stehlampe, "Stehlampe Wohnzimmer", "on", HaLightCapability.Color, 2000, 6500),
        ], await _ha.GetLightsAsync(default));
    }

    [Fact]
    public async Task ColorAndColorTemp_AreAppliedToTheLights()
    {
        await _ha.SetColorAsync(Stehlampe, 255, 0, 64, default);
        await _ha.SetColorTempAsync(Kueche, 4000, default);

        // Reads the server's stored state directly, so this checks what arrived rather than what
        // the client reports back.
        Assert.Equal((255, 0, 64), _standIn.GetLight(Stehlampe).RgbColor);
        var kueche = _standIn.GetLight(Kueche);
        // Setting a colour temperature on a light that was off also leaves it "on".
        Assert.Equal(("on", 4000), (kueche.State, kueche.ColorTempKelvin));
    }

    [Fact]
    public async Task TurnOnAndOff_ShowInTheNextLightList()
    {
        await _ha.TurnOnAsync("light.flurlicht", default);
        await _ha.TurnOffAsync(Stehlampe, default);

        // Goes back through GetLightsAsync, so the writes must be visible in a fresh listing, not
        // only in the server's store.
        var states = (await _ha.GetLightsAsync(default)).ToDictionary(l => l.EntityId, l => l.State);
        Assert.Equal(("on", "off"), (states["light.flurlicht"], states[Stehlampe]));
    }

    [Fact]
    public async Task WrongToken_IsReportedAndChangesNothing()
    {
        // Same server, different token: TestAsync reports the 401 as a tuple, while the other
        // calls throw HttpRequestException.
        using var wrong = new HomeAssistantClient(_standIn.Url, "falsch");

        Assert.Equal((false, "HTTP 401 Unauthorized"), await wrong.TestAsync(default));
        var list = await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetLightsAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, list.StatusCode);
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.TurnOffAsync(Stehlampe, default));
        // The refused TurnOff must leave the lamp on.
        Assert.Equal("on", _standIn.GetLight(Stehlampe).State);
    }

    [Fact]
    public async Task Test_ReportsAServerThatDoesNotAnswer()
    {
        // A freshly picked free port with no listener, so the connection is refused rather than
        // answered.
        using var nowhere = new HomeAssistantClient($"http://127.0.0.1:{TestHost.FreePort()}", Token);

        var (ok, message) = await nowhere.TestAsync(default);

        Assert.False(ok);
        // Only a non-blank message is required, since the exact socket error text varies by
        // platform.
        Assert.False(string.IsNullOrWhiteSpace(message));
    }
}
