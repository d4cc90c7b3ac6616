using System.Text.Json.Serialization;

namespace LedProjekt.App.HomeAssistant;

public sealed record HaSensorConfig
{
    public required string Name           { get; init; }
    public required string UniqueId       { get; init; }
    public required string ObjectId       { get; init; }
    public required string StateTopic     { get; init; }
    public required string AvailabilityTopic { get; init; }
    /// <summary>
    /// These defaults apply when the object initializer leaves them out.
    /// </summary>
    public string PayloadAvailable        { get; init; } = HaTopics.PayloadOnline;
    public string PayloadNotAvailable     { get; init; } = HaTopics.PayloadOffline;
    public string DeviceClass             { get; init; } = "temperature";
    public string UnitOfMeasurement       { get; init; } = "°C";
    public string StateClass              { get; init; } = "measurement";
    /// <summary>
    /// Qos has no initializer, so it stays 0 unless set when the record is created.
    /// </summary>
    public int Qos                        { get; init; }
    public required HaDevice Device       { get; init; }
}

public sealed record HaLightConfig
{
    public required string Name           { get; init; }
    public required string UniqueId       { get; init; }
    public required string ObjectId       { get; init; }
    public required string CommandTopic   { get; init; }
    public required string StateTopic     { get; init; }
    public required string AvailabilityTopic { get; init; }
    /// <summary>
    /// JSON-schema light: commands and state are the JSON of HaLightCommand / HaLightState,
    /// with an RGB colour and a brightness of 0–255.
    /// </summary>
    public string Schema                  { get; init; } = "json";
    public string[] SupportedColorModes   { get; init; } = ["rgb"];
    public bool ColorMode                 { get; init; } = true;
    public bool Brightness                { get; init; } = true;
    public int BrightnessScale            { get; init; } = 255;
    public bool Effect                    { get; init; } = true;
    public required string[] EffectList   { get; init; }
    /// <summary>
    /// HA sends a short or long flash as <c>"flash": seconds</c> with these values; CommandRouter
    /// tells a long one by <see cref="FlashSecondsLong"/>.
    /// </summary>
    public const int FlashSecondsLong = 10;
    public int FlashTimeShort             { get; init; } = 2;
    public int FlashTimeLong              { get; init; } = FlashSecondsLong;
    public required HaDevice Device       { get; init; }
}

public sealed record HaSelectConfig
{
    public required string Name           { get; init; }
    public required string UniqueId       { get; init; }
    public required string ObjectId       { get; init; }
    public required string CommandTopic   { get; init; }
    public required string StateTopic     { get; init; }
    public required string AvailabilityTopic { get; init; }
    public required string[] Options      { get; init; }
    public required HaDevice Device       { get; init; }
}

/// <summary>The device every entity is grouped under in HA.</summary>
public sealed record HaDevice
{
    public required string[] Identifiers  { get; init; }
    public required string Name           { get; init; }
    public required string SwVersion      { get; init; }
}

public sealed record HaRgb
{
    /// <summary>
    /// Each channel is a byte, so colour values are limited to 0–255.
    /// </summary>
    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }
}

public sealed record HaLightState
{
    /// <summary>
    /// Only State must be set; the other fields may be null.
    /// </summary>
    public required string State  { get; init; }
    public int?            Brightness { get; init; }
    public HaRgb?          Color  { get; init; }
    public string?         ColorMode { get; init; }
    /// <summary>
    /// Written even when null: HA keeps the last effect while the key is missing, so
    /// <c>"effect": null</c> is what tells it no effect runs any more.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string?         Effect { get; init; }
}

public sealed record HaLightCommand
{
    /// <summary>
    /// Every member is nullable, so a command can carry any subset of fields.
    /// </summary>
    public string? State      { get; init; }
    public int?    Brightness { get; init; }
    public HaRgb?  Color      { get; init; }
    public string? Effect     { get; init; }
    /// <summary>Seconds: the light config's flash_time_short or flash_time_long.</summary>
    public int?    Flash      { get; init; }
}

/// <summary>Describes a registered light entity.</summary>
public sealed record HaLightEntity(
    string ObjectId,
    string Name,
    string UniqueId,
    Core.Capability.LedDevice? Device,
    string[] EffectList,
    bool IsMaster);
