using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Infrastructure.Authorization;

/// <summary>
/// Evaluates one declarative rule against the current <see cref="AegisPolicyContext"/>.
/// Rule kinds and operators are intentionally small.
/// </summary>
internal static class ClaimRule
{
    /// <summary>Match the value of a JWT claim or request-scope attribute.</summary>
    public static bool Evaluate(AegisPolicyRule rule, AegisPolicyContext ctx)
    {
        if (ctx.User is null) return false;
        if (string.IsNullOrEmpty(rule.Attribute)) return false;

        var values = ctx.User.FindAll(rule.Attribute!).Select(c => c.Value).ToList();
        // A request-scope attribute counts as one more candidate value next to any claims of the
        // same name.
        if (ctx.Attributes is not null && ctx.Attributes.TryGetValue(rule.Attribute!, out var attr))
            values.Add(attr);

        // A missing operator means equality; unknown operators never match.
        var op = (rule.Operator ?? "eq").ToLowerInvariant();
        var expected = rule.ExpectedValue ?? string.Empty;

        return op switch
        {
            "eq"        => values.Any(v => string.Equals(v, expected, StringComparison.OrdinalIgnoreCase)),
            "neq"       => values.All(v => !string.Equals(v, expected, StringComparison.OrdinalIgnoreCase)),
            "in"        => SplitExpected(expected).Intersect(values, StringComparer.OrdinalIgnoreCase).Any(),
            "contains"  => values.Any(v => v.Contains(expected, StringComparison.OrdinalIgnoreCase)),
            _           => false
        };
    }

    private static IEnumerable<string> SplitExpected(string s) =>
        s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

internal static class DayOfWeekRule
{
    /// <summary>ExpectedValue is a comma-separated list: "mon,tue,wed,thu,fri".</summary>
    public static bool Evaluate(AegisPolicyRule rule, AegisPolicyContext ctx)
    {
        var days = (rule.ExpectedValue ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant())
            .ToHashSet();
        // An empty or all-blank list never matches.
        if (days.Count == 0) return false;

        // Days are judged in the server's local zone, not in any time zone the rule names.
        var now = ctx.NowUtc.ToLocalTime();
        // Use the 3-letter prefix: "mon", "tue", ... so master data is locale-independent.
        var short3 = now.DayOfWeek.ToString().Substring(0, 3).ToLowerInvariant();
        return days.Contains(short3);
    }
}

internal static class TimeWindowRule
{
    /// <summary>
    /// ExpectedValue is "HH:mm-HH:mm" or "HH:mm-HH:mm;TZ" (TZ = time zone id, e.g. "Europe/Madrid").
    /// Without a TZ, or with an unknown one, the server's local time is used.
    /// </summary>
    public static bool Evaluate(AegisPolicyRule rule, AegisPolicyContext ctx)
    {
        var raw = rule.ExpectedValue?.Trim();
        if (string.IsNullOrEmpty(raw)) return false;

        string windowPart = raw!;
        string? tzPart = null;
        var semi = raw!.IndexOf(';');
        // The split happens only when the semicolon is not the first character; a leading ';'
        // leaves it in the window text, where parsing fails.
        if (semi > 0)
        {
            windowPart = raw.Substring(0, semi).Trim();
            tzPart = raw.Substring(semi + 1).Trim();
        }

        var dash = windowPart.IndexOf('-');
        if (dash <= 0) return false;

        if (!TimeOnly.TryParse(windowPart[..dash].Trim(), System.Globalization.CultureInfo.InvariantCulture, out var from)) return false;
        if (!TimeOnly.TryParse(windowPart[(dash + 1)..].Trim(), System.Globalization.CultureInfo.InvariantCulture, out var to)) return false;

        var nowUtc = ctx.NowUtc;
        DateTimeOffset local;
        try
        {
            if (!string.IsNullOrEmpty(tzPart))
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(tzPart!);
                local = TimeZoneInfo.ConvertTime(nowUtc, tz);
            }
            else
            {
                local = nowUtc.ToLocalTime();
            }
        }
        catch (TimeZoneNotFoundException)
        {
            local = nowUtc.ToLocalTime();
        }

        // This compares down to the tick, so "09:00-17:00" still matches at 17:00:00 but not at
        // 17:00:30.
        var current = TimeOnly.FromDateTime(local.DateTime);

        // Window is inclusive at both ends: [from, to]. Handles "22:00-06:00" wrap-around.
        if (from <= to)
            return current >= from && current <= to;
        // For "22:00-06:00", 23:30 and 05:00 match, while 12:00 does not.
        return current >= from || current <= to;  // wrap-around (overnight)
    }
}

internal static class IpCidrRule
{
    /// <summary>
    /// ExpectedValue is a comma-separated list of CIDR blocks (IPv4 or IPv6).
    /// Operator "neq", "nin" or "not_in" → match if ctx.ClientIp is NOT in any of the blocks.
    /// Any other operator → match if ctx.ClientIp falls into ANY of the blocks.
    /// </summary>
    public static bool Evaluate(AegisPolicyRule rule, AegisPolicyContext ctx)
    {
        var op = (rule.Operator ?? "eq").ToLowerInvariant();
        var negative = op is "neq" or "nin" or "not_in";

        if (string.IsNullOrEmpty(ctx.ClientIp)) return false;
        if (!IPAddress.TryParse(ctx.ClientIp, out var clientIp)) return false;

        var blocks = (rule.ExpectedValue ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var matched = false;
        foreach (var block in blocks)
        {
            if (TryMatch(clientIp, block)) { matched = true; break; }
        }

        // An unparseable client address returns false before this point, so even a negative
        // operator denies a request whose address is missing or invalid.
        return negative ? !matched : matched;
    }

    private static bool TryMatch(IPAddress ip, string cidr)
    {
        var slash = cidr.IndexOf('/');
        if (slash <= 0) return false;

        if (!IPAddress.TryParse(cidr[..slash], out var network)) return false;
        if (!int.TryParse(cidr[(slash + 1)..], out var prefix)) return false;

        // Families must match, so an IPv6 client never matches an IPv4 block, even an IPv4-mapped
        // one.
        if (ip.AddressFamily != network.AddressFamily) return false;

        var ipBytes = ip.GetAddressBytes();
        var netBytes = network.GetAddressBytes();

        // The upper bound is 32 for IPv4 and 128 for IPv6; an out-of-range prefix matches nothing
        // rather than throwing.
        if (prefix < 0 || prefix > ipBytes.Length * 8) return false;

        var fullBytes = prefix / 8;
        var extraBits = prefix % 8;

        for (var i = 0; i < fullBytes; i++)
            if (ipBytes[i] != netBytes[i]) return false;

        if (extraBits > 0)
        {
            // For example, prefix 20 gives fullBytes 2 and extraBits 4, so this mask is 0xF0 and
            // only the high four bits of the third byte are compared.
            var mask = (byte)(0xFF << (8 - extraBits));
            if ((ipBytes[fullBytes] & mask) != (netBytes[fullBytes] & mask)) return false;
        }
        return true;
    }
}
