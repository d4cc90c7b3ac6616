/*
 * Wraps one MQTTnet client for a Home Assistant link. ConnectAsync dials with options from
 * BuildOptions, including a retained offline last-will. Inbound messages and disconnects are
 * relayed to the MessageReceived and Disconnected events. DisconnectAsync publishes the offline
 * payload itself before a normal disconnect. TestAsync uses a separate throwaway client without a
 * will to probe settings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.App.Logging;
using MQTTnet;
using MQTTnet.Formatter;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Thin wrapper over MQTTnet 5: connect/publish/subscribe plus a last-will set to
/// <see cref="MqttConnectionConfig.WillTopic"/> so an ungraceful drop publishes offline as well.
/// </summary>
public sealed class MqttConnection : IDisposable
{
    /// <summary>Graceful shutdown options shared by the dispose/test disconnect paths.</summary>
    private static readonly MQTTnet.MqttClientDisconnectOptions NormalDisconnect =
        new MqttClientDisconnectOptionsBuilder()
            .WithReason(MQTTnet.MqttClientDisconnectOptionsReason.NormalDisconnection)
            .Build();

    /// <summary>
    /// Created once in the constructor and used for the whole lifetime of the wrapper; Dispose
    /// releases it.
    /// </summary>
    private readonly IMqttClient _client;
    private readonly MqttConnectionConfig _config;
    /// <summary>
    /// Makes Dispose run only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised from OnMessageAsync; exceptions from subscribers are logged there and do not reach
    /// the client.
    /// </summary>
    public event Func<MqttInboundMessage, Task>? MessageReceived;
    public event Func<Task>? Disconnected;

    public MqttConnection(MqttConnectionConfig config)
    {
        _config = config;
        _client = new MqttClientFactory().CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += OnMessageAsync;
        _client.DisconnectedAsync += OnDisconnectedAsync;
    }

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Dials the broker. Throws on connection/authentication failure
    /// — callers implement their own retry/backoff loop.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        // Each connect starts a clean session, so subscriptions must be renewed after every
        // reconnect.
        var options = BuildOptions(_config, cleanSession: true);
        var result = await _client.ConnectAsync(options, ct).ConfigureAwait(false);
        // A result code other than Success becomes an InvalidOperationException carrying the code
        // and the broker's reason.
        if (result.ResultCode != MqttClientConnectResultCode.Success)
            throw new InvalidOperationException($"Broker rejected connection: {result.ResultCode} {result.ReasonString}");
    }

    /// <summary>Publishes a single QoS 0 message, retained if <paramref name="retain"/> is set.</summary>
    public async Task PublishAsync(string topic, string payload, bool retain, CancellationToken ct)
    {
        // QoS 0 (at most once): the broker sends no acknowledgement, so a message lost in transit
        // is not resent.
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithRetainFlag(retain)
            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
            .Build();
        await _client.PublishAsync(message, ct).ConfigureAwait(false);
    }

    public Task PublishRetainedAsync(string topic, string payload, CancellationToken ct)
        => PublishAsync(topic, payload, retain: true, ct);

    public async Task SubscribeAsync(string topicFilter, CancellationToken ct)
    {
        // Subscribes at QoS 0, matching the publish side.
        var subscribe = new MqttClientFactory().CreateSubscribeOptionsBuilder()
            .WithTopicFilter(f => { f.WithTopic(topicFilter).WithAtMostOnceQoS(); })
            .Build();
        await _client.SubscribeAsync(subscribe, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Graceful shutdown: publish the offline marker on the logical topic first (so HA
    /// flips availability immediately), then disconnect cleanly.
    /// </summary>
    public async Task DisconnectAsync(string offlinePayload)
    {
        try
        {
            // When not connected, nothing is sent and no exception is raised.
            if (_client.IsConnected)
            {
                // Retained on the will topic, so the offline state survives for later subscribers,
                // just as the will would.
                await PublishRetainedAsync(_config.WillTopic, offlinePayload, CancellationToken.None)
                    .ConfigureAwait(false);
                await _client.DisconnectAsync(NormalDisconnect, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"HA: graceful disconnect failed: {ex.Message}");
        }
    }

    private async Task OnMessageAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var handler = MessageReceived;
        if (handler is null) return;
        try
        {
            var topic = e.ApplicationMessage.Topic;
            // A null payload string becomes empty, so handlers always get a non-null Payload.
            var payload = e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty;
            await handler(new MqttInboundMessage(topic, payload)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"HA: inbound message handler failed: {ex.Message}", ex);
        }
    }

    private async Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        // Logged even when no handler is attached.
        AppLogger.Warn($"HA: MQTT disconnected ({e.Reason}).");
        var handler = Disconnected;
        if (handler is not null)
        {
            try { await handler().ConfigureAwait(false); }
            catch (Exception ex)
            {
                AppLogger.Error($"HA: disconnect handler failed: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Standalone connectivity probe for the Settings "test connection" button:
    /// builds a throwaway client (no will), connects, disconnects, reports human-readable outcome.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Test probe reports every failure to the UI instead of throwing.")]
    public static async Task<(bool Success, string Message)> TestAsync(MqttConnectionConfig config, CancellationToken ct)
    {
        // The using statement disposes the probe client on every path, including failures.
        using var client = new MqttClientFactory().CreateMqttClient();
        try
        {
            // Leaving out the will keeps a dropped probe from publishing offline for the real
            // client's topic.
            var options = BuildOptions(config, cleanSession: true, includeWill: false);
            var result = await client.ConnectAsync(options, ct).ConfigureAwait(false);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                return (false, $"Broker lehnte ab: {result.ResultCode} {result.ReasonString}".Trim());
            try
            {
                await client.DisconnectAsync(NormalDisconnect, CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* disconnecting the throwaway probe client is best-effort */ }
            return (true, "Verbindung erfolgreich.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Builds MQTTnet client options from the shared config (TCP/TLS/auth + optional last-will).</summary>
    private static MqttClientOptions BuildOptions(MqttConnectionConfig config, bool cleanSession,
        bool includeWill = true)
    {
        // MQTT 5 over TCP; an unspecified address family lets the host resolve to IPv4 or IPv6.
        var builder = new MqttClientOptionsBuilder()
            .WithProtocolVersion(MqttProtocolVersion.V500)
            .WithClientId(config.ClientId)
            .WithTcpServer(config.Host, config.Port, System.Net.Sockets.AddressFamily.Unspecified)
            .WithCleanSession(cleanSession);

        // Credentials are sent only when a username is set; the password is passed as given.
        if (!string.IsNullOrEmpty(config.Username))
            builder.WithCredentials(config.Username, config.Password);

        // TLS with MQTTnet's default TLS options, nothing else configured.
        if (config.UseTls)
            builder.WithTlsOptions(o => { o.UseTls(); });

        // The will always carries HaTopics.PayloadOffline, retained at QoS 0, whatever payload
        // DisconnectAsync is later given.
        if (includeWill && !string.IsNullOrEmpty(config.WillTopic))
        {
            builder.WithWillTopic(config.WillTopic)
                .WithWillPayload(System.Text.Encoding.UTF8.GetBytes(HaTopics.PayloadOffline))
                .WithWillRetain()
                .WithWillQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
        }

        return builder.Build();
    }

    /// <summary>
    /// Neither publishes offline nor disconnects gracefully; DisconnectAsync must be awaited first
    /// for that. The handlers are detached before disposal so no events fire afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _client.ApplicationMessageReceivedAsync -= OnMessageAsync;
        _client.DisconnectedAsync -= OnDisconnectedAsync;
        _client.Dispose();
    }
}
