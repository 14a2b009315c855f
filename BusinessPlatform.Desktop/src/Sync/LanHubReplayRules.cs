using System.Text.RegularExpressions;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// A LAN-replayed request may mutate only the BUSINESS it is addressed at —
/// not merely the bookkeeping surface. The replay engine re-dispatches against
/// Desktop's own API, and the shop key that signs replayed peer changes
/// therefore covers admin routes too: without this gate, a paired device could
/// replay changes into approvals/members/backup for its own shop. Pure
/// decision, for testability.
/// </summary>
public static class LanHubReplayRules
{
    // Prefixes that are admin/control surface, never business data.
    private static readonly string[] AdminPrefixes =
    {
        "/api/members", "/api/approvals", "/api/aegis", "/api/desktop",
        "/api/admin", "/api/billing", "/api/subscriptions", "/api/onboarding",
        "/api/auth", "/api/users", "/api/affiliate",
    };

    // Bare-suffix matches for actions that live under the business path.
    private static readonly string[] AdminSuffixes =
    {
        "/data-wipe", "/restore", "/purge", "/backup", "/import",
    };

    private static readonly Regex BusinessInPath = new(
        @"/businesses/([0-9a-fA-F-]{36})", RegexOptions.Compiled);

    /// <summary>
    /// True only for a request that can touch nothing but the addressed
    /// business's own bookkeeping.
    /// </summary>
    public static bool BookkeepingOnly(string path, Guid businessId)
    {
        // Admin prefixes are checked against the raw path, query included, before anything else.
        if (AdminPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The query and any trailing slash are dropped, so "/api/x/backup/?a=1" still matches
        // "/backup".
        var bare = path.Split('?')[0].TrimEnd('/');
        if (AdminSuffixes.Any(s => bare.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The Guid formats as lowercase "D", while the comparisons below ignore case.
        var prefix = $"/api/businesses/{businessId}";
        if (bare.Equals("/api/businesses", StringComparison.OrdinalIgnoreCase))
        {
            return false; // the shop list is desktop-owned
        }

        // Any business-addressed route must be THIS business, not one prefix.
        if (bare.StartsWith("/api/businesses/", StringComparison.OrdinalIgnoreCase)
            && !bare.Equals(prefix, StringComparison.OrdinalIgnoreCase)
            && !bare.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Every business id in the path must be the target.
        foreach (Match match in BusinessInPath.Matches(path))
        {
            // Thirty-six hex digits or dashes may still fail to parse as a Guid, and that refuses
            // the request.
            if (!Guid.TryParse(match.Groups[1].Value, out var found) || found != businessId)
            {
                return false;
            }
        }

        return true;
    }
}
