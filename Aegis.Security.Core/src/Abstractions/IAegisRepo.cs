/*
 * Declares the persistence contract behind the security core, grouped by entity: users, roles,
 * permissions, modules, menus, routes, refresh tokens, external logins, login attempts, audit
 * entries, and ABAC policies with their rules and their route, menu and role assignments.
 * Single-item getters return nullable entities, list methods return read-only lists, and the join
 * loaders return read-only dictionaries keyed either by a (Method, Template) pair or by a Guid.
 * Writes return a bare Task, while SaveAsync stands apart and returns an int. Every member accepts
 * an optional CancellationToken.
 */
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;

namespace Aegis.Security.Core.Abstractions;

public interface IAegisRepo
{
    // Users
    Task<AegisUser?> GetUserAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes a name that is already normalized, because nothing here normalizes it, so callers must
    /// apply the same normalization that was used when the user was stored.
    /// </summary>
    Task<AegisUser?> GetUserByNormalizedNameAsync(string normalizedName, CancellationToken ct = default);
    Task<AegisUser?> GetUserByNormalizedEmailAsync(string normalizedEmail, CancellationToken ct = default);
    /// <summary>
    /// This lookup is kept separate from GetUserByNormalizedNameAsync and uses the same
    /// normalized-name key, for users in the deleted state.
    /// </summary>
    Task<AegisUser?> GetDeletedUserByNormalizedNameAsync(string normalizedName, CancellationToken ct = default);
    Task AddUserAsync(AegisUser user, CancellationToken ct = default);
    Task UpdateUserAsync(AegisUser user, CancellationToken ct = default);
    /// <summary>
    /// Paging is by offset, so skip 20 with take 10 asks for the third page of ten, and search is
    /// optional and may be null.
    /// </summary>
    Task<IReadOnlyList<AegisUser>> ListUsersAsync(int skip, int take, string? search, CancellationToken ct = default);

    // Roles
    Task<AegisRole?> GetRoleAsync(Guid id, CancellationToken ct = default);
    Task<AegisRole?> GetRoleByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<AegisRole>> ListRolesAsync(CancellationToken ct = default);
    Task AddRoleAsync(AegisRole role, CancellationToken ct = default);
    Task UpdateRoleAsync(AegisRole role, CancellationToken ct = default);
    Task DeleteRoleAsync(Guid id, CancellationToken ct = default);

    // Permissions
    Task<AegisPermission?> GetPermissionAsync(Guid id, CancellationToken ct = default);
    Task<AegisPermission?> GetPermissionByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<AegisPermission>> ListPermissionsAsync(CancellationToken ct = default);
    Task AddPermissionAsync(AegisPermission permission, CancellationToken ct = default);
    Task UpdatePermissionAsync(AegisPermission permission, CancellationToken ct = default);
    Task DeletePermissionAsync(Guid id, CancellationToken ct = default);

    // Effective permissions
    Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(Guid userId, CancellationToken ct = default);

    // Modules
    Task<IReadOnlyList<AegisModule>> ListModulesAsync(CancellationToken ct = default);
    Task<AegisModule?> GetModuleAsync(Guid id, CancellationToken ct = default);
    Task<AegisModule?> GetModuleByNameAsync(string name, CancellationToken ct = default);
    Task AddModuleAsync(AegisModule module, CancellationToken ct = default);
    Task UpdateModuleAsync(AegisModule module, CancellationToken ct = default);
    Task DeleteModuleAsync(Guid id, CancellationToken ct = default);

    // Menus
    Task<IReadOnlyList<AegisMenu>> ListMenusAsync(CancellationToken ct = default);
    Task<AegisMenu?> GetMenuAsync(Guid id, CancellationToken ct = default);
    Task AddMenuAsync(AegisMenu menu, CancellationToken ct = default);
    Task UpdateMenuAsync(AegisMenu menu, CancellationToken ct = default);
    Task DeleteMenuAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<AegisMenu>> GetAllVisibleMenusAsync(CancellationToken ct = default);

    // Routes
    Task<IReadOnlyList<AegisRoute>> ListRoutesAsync(CancellationToken ct = default);
    Task<AegisRoute?> GetRouteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the whole route list in one call rather than one route at a time.
    /// </summary>
    Task UpsertRoutesAsync(IReadOnlyList<AegisRoute> routes, CancellationToken ct = default);

    // Join loaders
    Task<IReadOnlyDictionary<(string Method, string Template), IReadOnlyList<RoutePermission>>> GetRoutePermissionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Keyed by (Method, Template), so route rules are resolved per HTTP method and route template
    /// rather than per route id.
    /// </summary>
    Task<IReadOnlyDictionary<(string Method, string Template), IReadOnlyList<RouteRole>>> GetRouteRolesAsync(CancellationToken ct = default);

    // Refresh tokens
    Task<RefreshToken?> GetRefreshTokenAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<RefreshToken>> ListRefreshTokensForUserAsync(Guid userId, CancellationToken ct = default);
    Task AddRefreshTokenAsync(RefreshToken token, CancellationToken ct = default);
    /// Revokes the active row matching `tokenHash`. Returns true when this call performed the
    /// revoke, false when the row was already revoked or doesn't exist.
    Task<bool> TryRevokeRefreshTokenAsync(string tokenHash, string reason, CancellationToken ct = default);
    /// <summary>
    /// Both arguments are hashes, the same form of tokenHash that GetRefreshTokenAsync and
    /// TryRevokeRefreshTokenAsync take, and the call links a rotated token to its successor.
    /// </summary>
    Task SetReplacedByAsync(string oldHash, string newHash, CancellationToken ct = default);
    /// <summary>
    /// Bulk revocation is scoped by family id, by user, or by user plus device, and each takes a
    /// reason, but unlike TryRevokeRefreshTokenAsync none reports whether anything was revoked.
    /// </summary>
    Task RevokeTokenFamilyAsync(Guid familyId, string reason, CancellationToken ct = default);
    Task RevokeAllForUserAsync(Guid userId, string reason, CancellationToken ct = default);
    /// Revokes every active refresh token issued for `(userId, deviceId)`.
    Task RevokeAllForDeviceAsync(Guid userId, string deviceId, string reason, CancellationToken ct = default);

    // External logins
    Task<ExternalLogin?> GetExternalLoginAsync(string provider, string providerKey, CancellationToken ct = default);
    Task AddExternalLoginAsync(ExternalLogin login, CancellationToken ct = default);

    // Audit + attempts
    Task AddAttemptAsync(Entities.LoginAttempt attempt, CancellationToken ct = default);
    Task AddAuditAsync(AuditLog audit, CancellationToken ct = default);
    /// <summary>
    /// Uses the same skip and take offset paging as ListUsersAsync, without a search filter.
    /// </summary>
    Task<IReadOnlyList<AuditLog>> ListAuditAsync(int skip, int take, CancellationToken ct = default);

    // ABAC policies
    Task<IReadOnlyList<AegisPolicy>> ListPoliciesAsync(CancellationToken ct = default);
    Task<AegisPolicy?> GetPolicyAsync(Guid id, CancellationToken ct = default);
    Task<AegisPolicy?> GetPolicyByNameAsync(string name, CancellationToken ct = default);
    Task AddPolicyAsync(AegisPolicy policy, CancellationToken ct = default);
    Task UpdatePolicyAsync(AegisPolicy policy, CancellationToken ct = default);
    Task DeletePolicyAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the full replacement rule set for one policy, so rules are written separately from
    /// UpdatePolicyAsync.
    /// </summary>
    Task ReplacePolicyRulesAsync(Guid policyId, IEnumerable<AegisPolicyRule> newRules, CancellationToken ct = default);

    /// <summary>
    /// Policy maps are keyed by Guid, unlike the (Method, Template) keys of the route permission
    /// and role loaders, so a route's policies are found by its id, the same routeId that
    /// AssignRoutePoliciesAsync and EvaluateRoutePoliciesAsync take.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetRoutePoliciesAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetMenuPoliciesAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetRolePoliciesAsync(CancellationToken ct = default);

    /// <summary>
    /// All three assign methods share one shape: the target id, a list of policy ids, and a replace
    /// flag that selects the write mode.
    /// </summary>
    Task AssignRoutePoliciesAsync(Guid routeId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default);
    Task AssignMenuPoliciesAsync(Guid menuId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default);
    Task AssignRolePoliciesAsync(Guid roleId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default);

    /// <summary>
    /// It is declared apart from every Add, Update and Delete method and is the only member
    /// returning Task&lt;int&gt;.
    /// </summary>
    Task<int> SaveAsync(CancellationToken ct = default);
}
