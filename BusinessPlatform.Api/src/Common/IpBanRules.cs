using System.Net;
using System.Net.Sockets;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The rules an admin is allowed to save for an IP ban.
/// </summary>
public static class IpBanRules
{
    // Ranges wider than these are rejected, e.g. an IPv4 /8.
    private const int MinV4Prefix = 16;
    private const int MinV6Prefix = 32;

    public static bool TryParse(string? raw, out IPNetwork network, out string error)
    {
        network = default;
        error = string.Empty;
        var text = raw?.Trim() ?? string.Empty;
        if (text.Length == 0) { error = "Enter an IP address."; return false; }

        var slash = text.IndexOf('/');
        if (!IPAddress.TryParse(slash < 0 ? text : text[..slash], out var address))
        { error = "That is not a valid IP address."; return false; }
        // An IPv4-mapped IPv6 address is checked as IPv4, with IPv4 limits and protected ranges.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        var max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = max;
        if (slash >= 0 &&
            (!int.TryParse(text[(slash + 1)..], out prefix) || prefix < 0 || prefix > max))
        { error = $"That is not a valid range. Use the form 203.0.113.0/24, with a number from 0 to {max} after the slash."; return false; }

        // Zero the host bits so the stored range is the one an admin read
        // ("192.168.0.7/24" should be the /24, not a /24 that never matches).
        var bytes = address.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            // Bits kept in byte i; for a /20 these are 8, 8, 4 and 0, giving masks FF, FF, F0 and
            // 00.
            var keep = Math.Clamp(prefix - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - keep));
        }
        network = new IPNetwork(new IPAddress(bytes), prefix);

        var ipv4 = network.BaseAddress.AddressFamily == AddressFamily.InterNetwork;
        if (network.PrefixLength < (ipv4 ? MinV4Prefix : MinV6Prefix))
        { error = $"That range is too wide. The widest allowed is /{(ipv4 ? MinV4Prefix : MinV6Prefix)}."; return false; }

        // Private, loopback and link-local ranges and Cloudflare's own ranges can never be banned.
        var probe = network;
        if (NeverBannable.Any(n => Overlaps(n, probe)) || CloudflareClientIp.OverlapsCloudflare(probe))
        { error = "That address belongs to our own network or to Cloudflare; banning it would block everyone."; return false; }

        return true;
    }

    /// <summary>How an entry is written back out for the admin who made it.</summary>
    public static string Format(IPNetwork n)
    {
        var full = n.BaseAddress.AddressFamily == AddressFamily.InterNetwork ? MinV6Prefix : 128;
        // An entry at full length is written as a bare address; any other keeps its /prefix.
        return n.PrefixLength == full ? n.BaseAddress.ToString() : $"{n.BaseAddress}/{n.PrefixLength}";
    }

    private static readonly IPNetwork[] NeverBannable =
        new[]
        {
            "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8", "169.254.0.0/16", "100.64.0.0/10",
            "::1/128", "fc00::/7", "fe80::/10",
        }.Select(IPNetwork.Parse).ToArray();

    /// <summary>
    /// Two prefix ranges overlap exactly when one contains the other's base address.
    /// </summary>
    private static bool Overlaps(IPNetwork a, IPNetwork b) =>
        a.BaseAddress.AddressFamily == b.BaseAddress.AddressFamily
        && (a.Contains(b.BaseAddress) || b.Contains(a.BaseAddress));
}
