namespace LedProjekt.App.HomeAssistant;

/// <summary>Connection parameters for <see cref="MqttConnection"/>.</summary>
public sealed record MqttConnectionConfig(
    string Host,
    int Port,
    string Username,
    string Password,
    bool UseTls,
    string ClientId,
    string WillTopic);
