/*
 * Turns the registry's lights, selects and sensors into HA discovery configs and publishes each as
 * retained JSON on its discovery topic; ClearDiscoveryAsync publishes empty retained payloads to
 * those same topics. HaTopics builds every topic from the component and the entity's ObjectId, so
 * a config's command topic is the one CommandRouter parses back. Publishes run one at a time,
 * lights first, then selects, then sensors.
 */
using LedProjekt.App.Logging;

namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Publishes and clears retained HA discovery configs for every registered light, select and
/// sensor.
/// </summary>
public sealed class DiscoveryPublisher
{
    private readonly MqttConnection _connection;
    private readonly HaTopics _topics;

    public DiscoveryPublisher(MqttConnection connection, HaTopics topics)
    {
        _connection = connection;
        _topics = topics;
    }

    /// <summary>
    /// Each publish is awaited before the next, so cancelling ct or an exception part-way can leave
    /// only some entities published.
    /// </summary>
    public async Task PublishDiscoveryAsync(HaEntityRegistry registry, CancellationToken ct)
    {
        foreach (var l in registry.Lights)
        {
            // The config's ObjectId field takes the entity's UniqueId, while all topics use its
            // ObjectId. Every entity gets the same registry.Device and one shared availability
            // topic.
            var cfg = new HaLightConfig
            {
                Name = l.Name,
                UniqueId = l.UniqueId,
                ObjectId = l.UniqueId,
                CommandTopic = _topics.Command(HaTopics.ComponentLight, l.ObjectId),
                StateTopic = _topics.State(HaTopics.ComponentLight, l.ObjectId),
                AvailabilityTopic = _topics.Availability,
                EffectList = l.EffectList,
                Device = registry.Device
            };
            // Retained so HA rediscovers the entities after it restarts without the app
            // republishing.
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentLight, l.ObjectId),
                HaJson.Serialize(cfg), ct).ConfigureAwait(false);
        }

        foreach (var s in registry.Selects)
        {
            // Options lists the values HA may send on the command topic; CommandRouter parses them
            // as fan modes.
            var cfg = new HaSelectConfig
            {
                Name = s.Name,
                UniqueId = s.UniqueId,
                ObjectId = s.UniqueId,
                CommandTopic = _topics.Command(HaTopics.ComponentSelect, s.ObjectId),
                StateTopic = _topics.State(HaTopics.ComponentSelect, s.ObjectId),
                AvailabilityTopic = _topics.Availability,
                Options = s.Options,
                Device = registry.Device
            };
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentSelect, s.ObjectId),
                HaJson.Serialize(cfg), ct).ConfigureAwait(false);
        }

        // Sensors have no command topic; they only publish state.
        foreach (var s in registry.Sensors)
        {
            var cfg = new HaSensorConfig
            {
                Name = s.Name,
                UniqueId = s.UniqueId,
                ObjectId = s.UniqueId,
                StateTopic = _topics.State(HaTopics.ComponentSensor, s.ObjectId),
                AvailabilityTopic = _topics.Availability,
                Device = registry.Device
            };
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentSensor, s.ObjectId),
                HaJson.Serialize(cfg), ct).ConfigureAwait(false);
        }
        // Counts come from the registry collections; if any publish throws, this log is skipped.
        AppLogger.Info($"HA: discovery published — {registry.Lights.Count} lights, {registry.Selects.Count} selects, {registry.Sensors.Count} sensors.");
    }

    /// <summary>
    /// Removes only entities present in the registry passed in, so one dropped from it keeps its
    /// retained config.
    /// </summary>
    public async Task ClearDiscoveryAsync(HaEntityRegistry registry, CancellationToken ct)
    {
        // An empty retained payload removes each entity from HA and drops the retained config from
        // the broker.
        foreach (var l in registry.Lights)
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentLight, l.ObjectId), "", ct).ConfigureAwait(false);
        foreach (var s in registry.Selects)
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentSelect, s.ObjectId), "", ct).ConfigureAwait(false);
        foreach (var s in registry.Sensors)
            await _connection.PublishRetainedAsync(_topics.Discovery(HaTopics.ComponentSensor, s.ObjectId), "", ct).ConfigureAwait(false);
        AppLogger.Info("HA: discovery cleared (retained configs emptied).");
    }
}
