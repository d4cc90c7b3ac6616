using System.Collections.Generic;

namespace LedProjekt.App.Settings;

/// <summary>
/// Settings for the local HTTP API: which remote peers may be served.
/// </summary>
public sealed record ApiSettings
{
    /// <summary>
    /// CIDRs a <em>remote</em> peer must fall within to be served.
    /// </summary>
    public List<string> RemoteAllowedCidrs { get; init; } = new();

    /// <summary>Read-only snapshot of the default CIDR list, for the UI Reset button.</summary>
    public static readonly IReadOnlyList<string> DefaultRemoteAllowedCidrs = ["10.210.0.0/16", "fd54:2374:df71:c03c::/64"];

    /// <summary>
    /// Copies the read-only default into a fresh list so edits to one settings instance never
    /// change what Reset restores.
    /// </summary>
    public static ApiSettings Default => new()
    {
        RemoteAllowedCidrs = new(DefaultRemoteAllowedCidrs),
    };
}
