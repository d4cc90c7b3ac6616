namespace LedProjekt.App.HomeAssistant;

/// <summary>A single inbound MQTT message (topic + UTF-8 payload).</summary>
public readonly record struct MqttInboundMessage(string Topic, string Payload);
