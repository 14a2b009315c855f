/*
 * Builds the string keys under which permission, menu, route, policy, security-stamp, rate-limit,
 * revoked-JWT and lockout data are cached. All of them start with "aegis:". Per-user keys append
 * the user id in "N" format.
 */
namespace Aegis.Security.Core.Constants;

public static class CacheKeys
{
    public const string PermsPrefix = "aegis:perms:";
    public const string MenuPrefix = "aegis:menu:";

    // "user:" namespace groups identity-only state
    //   (anything not a permission/menu/route cache)
    public const string SecurityStampPrefix = "aegis:user:sst:";

    /// <summary>
    /// These five keys have no per-user suffix, so each names one shared entry.
    /// </summary>
    public const string RoutesAll = "aegis:routes";
    public const string RouteRolesAll = "aegis:route-roles";
    public const string PoliciesAll = "aegis:policies";
    public const string RouteIdMap = "aegis:route-id-map";
    public const string PermissionIndex = "aegis:perm-index";

    // distributed sliding-window rate limit
    public const string RateLimitPrefix = "aegis:rate:";
    public const string RevokedJwtPrefix = "aegis:jwt:revoked:";

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so a key reads
    /// "aegis:perms:" followed by those 32 characters.
    /// </summary>
    public static string PermsForUser(Guid userId) => $"{PermsPrefix}{userId:N}";
    public static string MenuForUser(Guid userId) => $"{MenuPrefix}{userId:N}";

    public static string SecurityStampForUser(Guid userId) => $"{SecurityStampPrefix}{userId:N}";

    /// <summary>
    /// The caller's key is appended unchanged, so two callers that pass the same string share one
    /// counter.
    /// </summary>
    public static string RateLimitFor(string key) => $"{RateLimitPrefix}{key}";
    public static string RevokedJwt(string jwtId) => $"{RevokedJwtPrefix}{jwtId}";

    /// <summary>
    /// This key is written inline rather than built from a prefix constant. It sits under
    /// "aegis:lockout:", outside every prefix declared above.
    /// </summary>
    public static string LockoutWindowForUser(Guid userId) => $"aegis:lockout:window:{userId:N}";
}
