namespace LedProjekt.App.HomeAssistant;

/// <summary>
/// Ein erkanntes Select-Entity in Home Assistant. 
/// Wird meist für Lichteffekt-Modi benötigt.
/// Kann aber auch für andere verwendet werden.
/// </summary>
/// <param name="ObjectId">Die unverwechselbare ID.</param>
/// <param name="Name">Der Anzeigename.</param>
/// <param name="UniqueId">Die einzigartige ID (sowas wie eine Geräte-Seriennummer)</param>
/// <param name="FanId">Die ID des verlinkten Gerätes (Meist Child).</param>
/// <param name="Options">Die enthaltenen Optionen.</param>
/// <param name="IsMaster">Gibt an, ob es sich um das Master-Entity handelt.</param>
public sealed record HaSelectEntity( string ObjectId, string Name, string UniqueId, string? FanId, string[] Options, bool IsMaster );
