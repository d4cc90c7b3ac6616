using System.Net;
using System.Net.Sockets;

namespace LedProjekt.Core.Net;

/// <summary>
/// Immutable IP allow-list scoped to a subnet.
/// Entries accept both single addresses (treated as /32 or /128) and CIDR notation
/// (<c>192.168.1.0/24</c>). IPv4 and IPv6 may coexist in the same list; malformed
/// entries are silently dropped and reported via <see cref="Rejected"/> so callers
/// may log a warning without aborting the server's startup.
/// An empty list rejects every request — fail-closed is the only sane default for
/// access control.
/// </summary>
public sealed class IpAllowList
{
    private readonly List<(IPAddress Network, int PrefixLength)> _entries = new();

    /// <summary>Creates an allow-list from a sequence of CIDR or bare-IP strings.</summary>
    public IpAllowList(IEnumerable<string> cidrs)
    {
        ArgumentNullException.ThrowIfNull(cidrs);

        var accepted = new List<string>();
        var rejected = new List<string>();

        foreach (var raw in cidrs)
        {
            if (TryParseCidr(raw, out var network, out var prefix))
            {
                _entries.Add((network, prefix));
                accepted.Add(raw);
            }
            else
            {
                // Null entries are recorded as "<null>", so Rejected never holds a null string.
                rejected.Add(raw ?? "<null>");
            }
        }

        Accepted = accepted;
        Rejected = rejected;
    }

    /// <summary>Entries that were successfully parsed and admitted.</summary>
    public IReadOnlyList<string> Accepted { get; }

    /// <summary>Entries that could not be parsed; callers should log a warning for each.</summary>
    public IReadOnlyList<string> Rejected { get; }

    /// <summary>True when the list has no usable entries — every address will be denied.</summary>
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>
    /// Returns true when <paramref name="address"/> falls inside at least one configured
    /// network. IPv4-mapped IPv6 addresses (<c>::ffff:192.168.1.5</c>) are unwrapped
    /// automatically so users get consistent behavior regardless of the socket family.
    /// </summary>
    public bool Contains(IPAddress address)
    {
        if (address is null || _entries.Count == 0)
            return false;

        // Unwrapping happens before the bytes are read, so a mapped client yields 4 bytes and the
        // family check below compares it against IPv4 entries.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        var candidate = address.GetAddressBytes();
        foreach (var (network, prefix) in _entries)
        {
            // IPv4 and IPv6 byte arrays differ in length (4 vs 16). Skipping other families keeps
            // indexing in bounds and stops an IPv4 /0 entry from admitting IPv6 clients.
            if (network.AddressFamily != address.AddressFamily)
                continue;
            if (MatchesPrefix(candidate, network.GetAddressBytes(), prefix))
                return true;
        }

        return false;
    }

    private static bool MatchesPrefix(ReadOnlySpan<byte> candidate, ReadOnlySpan<byte> network, int prefixLength)
    {
        // Example: prefix 20 gives 2 whole bytes and remainder 4, so the mask is 0xF0 on byte 2.
        // At /32 or /128 the remainder is 0 and the byte past the end is never read. A prefix of 0
        // matches every address of that family.
        int fullBytes = prefixLength / 8;
        for (int i = 0; i < fullBytes; i++)
            if (candidate[i] != network[i]) return false;

        int remainder = prefixLength % 8;
        if (remainder == 0)
            return true;

        byte mask = (byte)(0xFF << (8 - remainder));
        return (candidate[fullBytes] & mask) == (network[fullBytes] & mask);
    }

    internal static bool TryParseCidr(
        string? cidr, out IPAddress network, out int prefixLength)
    {
        network = IPAddress.None;
        prefixLength = 0;

        if (string.IsNullOrWhiteSpace(cidr))
            return false;

        var trimmed = cidr.Trim();
        var slash = trimmed.IndexOf('/', StringComparison.Ordinal);
        var addrText = slash < 0 ? trimmed : trimmed[..slash];

        if (!IPAddress.TryParse(addrText, out var parsed))
            return false;

        // The prefix limit comes from the parsed family, so "/33" is rejected for IPv4 but allowed
        // for IPv6.
        int maxPrefix = parsed.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;

        if (slash < 0)
        {
            network = parsed;
            prefixLength = maxPrefix;
            return true;
        }

        // The prefix is parsed with the invariant culture. The 0..maxPrefix range keeps
        // MatchesPrefix within the address length.
        if (!int.TryParse(
                trimmed[(slash + 1)..], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedPrefix)
            || parsedPrefix < 0 || parsedPrefix > maxPrefix)
        {
            return false;
        }

        network = parsed;
        prefixLength = parsedPrefix;
        return true;
    }
}
