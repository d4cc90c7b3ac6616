using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace LedProjekt.App.Settings;

public sealed record NetworkSettings
{
    public string HaUrl { get; init; } = "";
    public string HaToken { get; init; } = "";
    public Dictionary<string, string> HaLamps { get; init; } = new();

    /// <summary>
    /// Returns a fresh instance on every access, so callers never share one HaLamps dictionary.
    /// </summary>
    public static NetworkSettings Default => new();
}
public sealed record UpdatesSettings
{
    public string Channel { get; init; } = "";
    public static UpdatesSettings Default => new();
}
