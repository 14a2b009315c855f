/*
 * Holds the short claim type strings written into tokens, mixing standard JWT and OIDC names such
 * as sub, unique_name, email, sid and jti with custom ones such as sst, tid, perm and perm_hash.
 */
namespace Aegis.Security.Core.Constants;

public static class AegisClaimTypes
{
    public const string UserId = "sub";
    public const string UserName = "unique_name";
    public const string Email = "email";
    public const string SecurityStamp = "sst";
    public const string SessionId = "sid";
    public const string TenantId = "tid";
    public const string Roles = "roles";
    public const string Permissions = "perm";
    public const string PermissionHash = "perm_hash";
    /// JWT id (RFC 7519 `jti`).
    public const string JwtId = "jti";
}
