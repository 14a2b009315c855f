using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>How a client session authenticated — drives the Active-user report
/// and tells "used the mobile app today" from "used the browser" without a
/// tenant query. Low cardinality on purpose (4 values); per-device detail
/// (model, OS version) belongs to a device registry, not the attribution table.
/// </summary>
public enum ClientChannel
{
    /// <summary>Browser session against a client host (cytanex.com etc.).</summary>
    Web = 0,
    /// <summary>React Native app — always carries <c>X-Client-Channel: mobile</c>
    /// (mobile/src/api/client.ts, APP-BN 2.8.2.84). A DEVICE bearer that bypassed
    /// the channel check is learned as Web — UserLastActive is "last platform you
    /// LOGGED IN through", which is exactly the safe direction to be wrong in.</summary>
    Mobile = 1,
    /// <summary>cytanex.com/api/v1 (MarketingApiController).</summary>
    Api = 2,
    /// <summary>admin.cytanex.com back-office request.</summary>
    Admin = 3,
    /// <summary>The desktop client (<c>X-Client: cytanex-desktop</c>) or a desktop replay.</summary>
    Desktop = 4,
}

/// <summary>One (user, day, channel) row — the dedupe is the unique index plus
/// <c>InsertIgnore</c>, so an authenticated user costs ONE write per day no
/// matter how many requests they make. Anonymous traffic never reaches this
/// table (a day of unauthenticated crawler/scanner hits would dwarf it).</summary>
public class ClientActivityDay : EntityBase
{
    /// <summary>
    /// The day the user was active; the unique index plus InsertIgnore keep it to one row per user,
    /// day and channel.
    /// </summary>
    public DateOnly Day { get; set; }
    /// <summary>
    /// The authenticated user; anonymous traffic is never written here.
    /// </summary>
    public Guid UserId { get; set; }
    /// <summary>
    /// The channel used on that day.
    /// </summary>
    public ClientChannel Channel { get; set; }
}

/// <summary>Latest-state read model, upserted at most once per (user, 10 min).
/// Kept SEPARATE from <see cref="Aegis.Core.Entities.ApplicationUser"/> because
/// a column there cannot be refreshed by the DB itself — every 10 minutes of
/// real traffic would drag the full user row (passwords, flags, roles, the
/// TenantMemberships load) through a hydrate-mutate-save round trip, which is
/// the entire cost problem; <c>InsertOrUpdate</c> is one atomic statement.</summary>
public class UserLastActive
{
    /// <summary>
    /// One row per user; written with a single atomic InsertOrUpdate.
    /// </summary>
    public Guid UserId { get; set; }
    /// <summary>
    /// Updated at most once every 10 minutes for each user.
    /// </summary>
    public DateTimeOffset LastActiveAtUtc { get; set; }
    /// <summary>
    /// The channel of the latest request.
    /// </summary>
    public ClientChannel Channel { get; set; }
    /// <summary>
    /// IP address of the latest request.
    /// </summary>
    public string? LastIp { get; set; }

    /// <summary>ISO alpha-2 from the Cloudflare edge header (see
    /// <see cref="BusinessPlatform.Domain.Analytics.MarketingRequestAccessor"/>) —
    /// never IpGeolocationService, whose third-party service has no SLA.</summary>
    public string? LastCountry { get; set; }
    /// <summary>
    /// City from the same edge header as LastCountry.
    /// </summary>
    public string? LastCity { get; set; }

    /// <summary>"android"|"ios"|"windows"|"mac"|"linux" — low-cardinality only,
    /// from the mobile client's UA; the full user agent is not stored here
    /// (it varies per app build and would bloat this hot-upserted row).</summary>
    public string? LastDevice { get; set; }
}
