using Microsoft.AspNetCore.Http;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The visitor's geographic location for the current request (country code, city and region),
/// kept in the <see cref="HttpContext"/> item bag keyed by <see cref="ItemKey"/>.
/// </summary>
public sealed partial record ClientGeo(string? Country, string? City, string? Region)
{
    /// <summary>
    /// Per-request store only; the value lives in HttpContext.Items and is gone once the request
    /// ends.
    /// </summary>
    private const string ItemKey = "client.geo";

    /// <summary>
    /// The geo resolved for the current request, or <c>null</c> when none was stored.
    /// </summary>
    public static ClientGeo? Of(HttpContext http)
        => http.Items.TryGetValue(ItemKey, out var v) ? v as ClientGeo : null;

    internal static void Set(HttpContext http, string? country, string? city, string? region)
    {
        // Country is capped at 8 characters and upper-cased so codes compare case-insensitively;
        // empty input becomes null.
        country = Clean(country, 8)?.ToUpperInvariant();
        if (country is "XX" or "T1") country = null;   // "unknown" / TOR markers
        city = Clean(city, 100);
        region = Clean(region, 100);
        // An all-null geo is never stored, so Of returns null rather than an empty record.
        if (country is null && city is null && region is null) return; // nothing usable — stay null
        http.Items[ItemKey] = new ClientGeo(country, city, region);
    }
}
