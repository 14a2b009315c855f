/*
 * Reads and stages changes to the security model through one EF Core context held in _db: users,
 * roles, permissions, modules, menus, discovered routes, refresh tokens, external logins, login
 * attempts, audit entries and ABAC policies. Most write methods only add, mark or edit entities in
 * the context's change tracker, and nothing reaches the database until SaveAsync is called.
 * TryRevokeRefreshTokenAsync, SetReplacedByAsync and RevokeAllForDeviceAsync write at once, either
 * through ExecuteUpdateAsync or by calling SaveChangesAsync themselves, which also commits
 * anything else already staged. Most list queries use AsNoTracking and return detached rows, while
 * single-entity lookups stay tracked so a caller can edit the result and then call SaveAsync.
 * GetEffectivePermissionsAsync folds role and per-user grants into one set, and UpsertRoutesAsync
 * reconciles a discovered route batch with the stored routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Microsoft.EntityFrameworkCore;

namespace Aegis.Security.Infrastructure.Persistence;

/// <summary>EF Core implementation of <see cref="IAegisRepo"/>.</summary>
public sealed class EfAegisRepo : IAegisRepo
{
    /// <summary>
    /// Shared by every method, so entities staged by one call, such as an added role or a revoked
    /// token, stay pending in the same change tracker until SaveAsync or one of the self-saving
    /// token methods commits them.
    /// </summary>
    private readonly AegisDbContext _db;

    public EfAegisRepo(AegisDbContext db)
    {
        _db = db;
    }

    // ---- Users ----

    public Task<AegisUser?> GetUserAsync(Guid id, CancellationToken ct = default) =>
        _db.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .Include(u => u.UserPermissions)
            .Include(u => u.UserClaims)
            .FirstOrDefaultAsync(u => u.Id == id, ct);

    /// <summary>
    /// Unlike GetUserAsync this loads only roles, not per-user permissions or claims, and compares
    /// by exact equality, so the caller must pass an already normalized name.
    /// </summary>
    public Task<AegisUser?> GetUserByNormalizedNameAsync(string normalizedName, CancellationToken ct = default) =>
        _db.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.NormalizedUserName == normalizedName, ct);

    /// <summary>
    /// Same shape as the name lookup: roles only, and the email must already be normalized by the
    /// caller.
    /// </summary>
    public Task<AegisUser?> GetUserByNormalizedEmailAsync(string normalizedEmail, CancellationToken ct = default) =>
        _db.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedEmail, ct);

    /// <summary>
    /// IgnoreQueryFilters turns off any global filters on the context, which lets rows with
    /// IsDeleted set be seen, and the IsDeleted condition then restricts the match to those deleted
    /// rows only; no navigations are loaded.
    /// </summary>
    public Task<AegisUser?> GetDeletedUserByNormalizedNameAsync(string normalizedName, CancellationToken ct = default) =>
        _db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.IsDeleted && u.NormalizedUserName == normalizedName, ct);

    /// <summary>
    /// AddAsync only begins tracking the user as Added; the insert happens on the next SaveAsync.
    /// </summary>
    public async Task AddUserAsync(AegisUser user, CancellationToken ct = default) =>
        await _db.Users.AddAsync(user, ct);

    public Task UpdateUserAsync(AegisUser user, CancellationToken ct = default)
    {
        // Update attaches the user and the graph reachable from it, marking entities with set keys
        // as Modified, so every column is written on save, not just changed ones.
        _db.Users.Update(user);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<AegisUser>> ListUsersAsync(int skip, int take, string? search, CancellationToken ct = default)
    {
        // Rows are detached, so editing them and calling SaveAsync changes nothing; use
        // GetUserAsync for edits.
        IQueryable<AegisUser> q = _db.Users.AsNoTracking().Include(u => u.UserRoles).ThenInclude(ur => ur.Role);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is uppercased so it can be compared with the normalized columns, and
            // Contains makes it a substring match: "adm" becomes "ADM" and matches a normalized
            // name "SYSADMIN".
            string s = search.ToUpperInvariant();
            q = q.Where(u => u.NormalizedUserName.Contains(s) || u.NormalizedEmail.Contains(s));
        }
        // Ordering before Skip and Take keeps pages stable between calls; skip 20 and take 10
        // return the 21st to 30th users in normalized-name order.
        return await q.OrderBy(u => u.NormalizedUserName).Skip(skip).Take(take).ToListAsync(ct);
    }

    // ---- Roles ----

    public Task<AegisRole?> GetRoleAsync(Guid id, CancellationToken ct = default) =>
        _db.Roles
            .Include(r => r.RolePermissions)
            .ThenInclude(rp => rp.Permission)
            .FirstOrDefaultAsync(r => r.Id == id, ct);

    /// <summary>
    /// Unlike the user lookups, this method normalizes the given name itself, so callers pass the
    /// name as typed.
    /// </summary>
    public Task<AegisRole?> GetRoleByNameAsync(string name, CancellationToken ct = default) =>
        _db.Roles.FirstOrDefaultAsync(r => r.NormalizedName == name.ToUpperInvariant(), ct);

    /// <summary>
    /// Detached rows with each role's permissions loaded, ordered by normalized name.
    /// </summary>
    public async Task<IReadOnlyList<AegisRole>> ListRolesAsync(CancellationToken ct = default) =>
        await _db.Roles.AsNoTracking().Include(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
            .OrderBy(r => r.NormalizedName).ToListAsync(ct);

    public async Task AddRoleAsync(AegisRole role, CancellationToken ct = default) =>
        await _db.Roles.AddAsync(role, ct);

    public Task UpdateRoleAsync(AegisRole role, CancellationToken ct = default)
    {
        _db.Roles.Update(role);
        return Task.CompletedTask;
    }

    public async Task DeleteRoleAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync first looks among tracked entities and only queries when the key is not
        // tracked; an unknown id is ignored without error, and the removal is only staged.
        AegisRole? r = await _db.Roles.FindAsync([id], ct);
        if (r is not null)
        {
            _db.Roles.Remove(r);
        }
    }

    // ---- Permissions ----

    public Task<AegisPermission?> GetPermissionAsync(Guid id, CancellationToken ct = default) =>
        _db.Permissions.FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Exact equality on Name; whether case matters depends on the database column's collation.
    /// </summary>
    public Task<AegisPermission?> GetPermissionByNameAsync(string name, CancellationToken ct = default) =>
        _db.Permissions.FirstOrDefaultAsync(p => p.Name == name, ct);

    public async Task<IReadOnlyList<AegisPermission>> ListPermissionsAsync(CancellationToken ct = default) =>
        await _db.Permissions.AsNoTracking().OrderBy(p => p.Name).ToListAsync(ct);

    public async Task AddPermissionAsync(AegisPermission permission, CancellationToken ct = default) =>
        await _db.Permissions.AddAsync(permission, ct);

    public Task UpdatePermissionAsync(AegisPermission permission, CancellationToken ct = default)
    {
        _db.Permissions.Update(permission);
        return Task.CompletedTask;
    }

    public async Task DeletePermissionAsync(Guid id, CancellationToken ct = default)
    {
        AegisPermission? p = await _db.Permissions.FindAsync([id], ct);
        if (p is not null)
        {
            _db.Permissions.Remove(p);
        }
    }

    // ---- Aggregated grants ----
    public async Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(Guid userId, CancellationToken ct = default)
    {
        // 1) Role-based grants.
        List<string> rolePermissions = await _db.Users
            .Where(u => u.Id == userId)
            .SelectMany(u => u.UserRoles.SelectMany(ur => ur.Role.RolePermissions.Select(rp => rp.Permission.Name)))
            .Where(n => n != null)
            .ToListAsync(ct);

        // 2) Per-user grants.
        var userGrants = await _db.Users
            .Where(u => u.Id == userId)
            .SelectMany(u => u.UserPermissions.Select(up => new { up.Permission.Name, up.Grant }))
            .Where(g => g.Name != null)
            .ToListAsync(ct);

        // Role grants seed the set with a case-insensitive comparer, so "Users.Read" from one role
        // and "users.read" from another collapse into a single entry.
        HashSet<string> grantedPerms = new(rolePermissions, StringComparer.OrdinalIgnoreCase);
        HashSet<string> deniedPerms = new(StringComparer.OrdinalIgnoreCase);
        // Per-user rows with Grant set add permissions even when no role provides them.
        foreach (var ug in userGrants.Where(x => x.Grant)) grantedPerms.Add(ug.Name);
        // Rows with Grant cleared are gathered separately so they can be subtracted after all
        // grants are known, whatever order the rows arrived in.
        foreach (var ug in userGrants.Where(x => !x.Grant)) deniedPerms.Add(ug.Name);

        // Explicit DENY wins over GRANT.
        grantedPerms.ExceptWith(deniedPerms);
        // Example: roles give {A, B}, user rows grant C and deny B, so the result is {A, C}; a
        // name both granted and denied by user rows ends up denied.
        return grantedPerms;
    }

    // ---- Modules ----

    public async Task<IReadOnlyList<AegisModule>> ListModulesAsync(CancellationToken ct = default) =>
        await _db.Modules.AsNoTracking().OrderBy(m => m.Order).ThenBy(m => m.Name).ToListAsync(ct);

    /// <summary>
    /// Tracked lookup, so a fetched module can be edited and saved without calling
    /// UpdateModuleAsync.
    /// </summary>
    public Task<AegisModule?> GetModuleAsync(Guid id, CancellationToken ct = default) =>
        _db.Modules.FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>
    /// Exact match on Name, with no normalization applied.
    /// </summary>
    public Task<AegisModule?> GetModuleByNameAsync(string name, CancellationToken ct = default) =>
        _db.Modules.FirstOrDefaultAsync(m => m.Name == name, ct);

    public async Task AddModuleAsync(AegisModule module, CancellationToken ct = default) =>
        await _db.Modules.AddAsync(module, ct);

    public Task UpdateModuleAsync(AegisModule module, CancellationToken ct = default)
    {
        _db.Modules.Update(module);
        return Task.CompletedTask;
    }

    public async Task DeleteModuleAsync(Guid id, CancellationToken ct = default)
    {
        // A missing id is a silent no-op; the removal waits for SaveAsync.
        AegisModule? m = await _db.Modules.FindAsync([id], ct);
        if (m is not null)
        {
            _db.Modules.Remove(m);
        }
    }

    // ---- Menus ----

    public async Task<IReadOnlyList<AegisMenu>> ListMenusAsync(CancellationToken ct = default) =>
        await _db.Menus.AsNoTracking()
            .Include(m => m.MenuPermissions)
            .Include(m => m.MenuRoles)
            .ThenInclude(mr => mr.Role)
            .OrderBy(m => m.Order).ToListAsync(ct);

    /// <summary>
    /// Tracked, and both join collections are loaded so a caller can change a menu's permission and
    /// role bindings before saving.
    /// </summary>
    public Task<AegisMenu?> GetMenuAsync(Guid id, CancellationToken ct = default) =>
        _db.Menus
            .Include(m => m.MenuPermissions)
            .Include(m => m.MenuRoles)
            .ThenInclude(mr => mr.Role)
            .FirstOrDefaultAsync(m => m.Id == id, ct);

    public async Task AddMenuAsync(AegisMenu menu, CancellationToken ct = default) =>
        await _db.Menus.AddAsync(menu, ct);

    public Task UpdateMenuAsync(AegisMenu menu, CancellationToken ct = default)
    {
        _db.Menus.Update(menu);
        return Task.CompletedTask;
    }

    public async Task DeleteMenuAsync(Guid id, CancellationToken ct = default)
    {
        // Same pattern as the other deletes: look up by key, stage the removal only if found.
        AegisMenu? m = await _db.Menus.FindAsync([id], ct);
        if (m is not null)
        {
            _db.Menus.Remove(m);
        }
    }

    /// <summary>
    /// Returns all menus marked <c>IsVisible == true</c> along with the roles and
    /// permissions bound to them, ordered by their <c>Order</c> column.
    /// No per-user filtering is applied.
    /// </summary>
    public async Task<IReadOnlyList<AegisMenu>> GetAllVisibleMenusAsync(CancellationToken ct = default) =>
        await _db.Menus.AsNoTracking()
            .Include(m => m.MenuPermissions)
            .Include(m => m.MenuRoles)
            .ThenInclude(mr => mr.Role)
            .Where(m => m.IsVisible)
            .OrderBy(m => m.Order)
            .ToListAsync(ct);

    // ---- Routes ----

    public async Task<IReadOnlyList<AegisRoute>> ListRoutesAsync(CancellationToken ct = default) =>
        await _db.Routes.AsNoTracking()
            .Include(r => r.RoutePermissions)
            .Include(r => r.RouteRoles)
            .OrderBy(r => r.Template).ToListAsync(ct);

    /// <summary>
    /// Tracked with permission and role joins loaded; unlike the list query it returns inactive
    /// routes too.
    /// </summary>
    public Task<AegisRoute?> GetRouteAsync(Guid id, CancellationToken ct = default) =>
        _db.Routes
            .Include(r => r.RoutePermissions)
            .Include(r => r.RouteRoles)
            .FirstOrDefaultAsync(r => r.Id == id, ct);

    /// <summary>
    /// Reconciles stored routes with one discovery batch: known keys are refreshed and reactivated,
    /// unknown keys are inserted, and stored routes of the batch's kind that are absent from it are
    /// flagged inactive; all of this is only staged.
    /// </summary>
    public async Task UpsertRoutesAsync(IReadOnlyList<AegisRoute> routes, CancellationToken ct = default)
    {
        // Loads every stored route, both kinds, tracked and with permissions, so edits below are
        // saved and the permission count check sees real rows.
        List<AegisRoute> existing = await _db.Routes.Include(r => r.RoutePermissions).ToListAsync(ct);
        // The key is method, template and area together; ToDictionary throws if two stored routes
        // share all three.
        Dictionary<(string, string, string), AegisRoute> existingKeyed = existing
            .ToDictionary(r => (r.HttpMethod, r.Template, r.Area));

        // This holds every key in the incoming batch. Stored routes of its kind missing from it are
        // deactivated below.
        HashSet<(string, string, string)> liveKeys = new();

        foreach (AegisRoute r in routes)
        {
            // Recorded before the lookup so both refreshed and new routes count as present when
            // inactive routes are computed.
            liveKeys.Add((r.HttpMethod, r.Template, r.Area));
            // A match means the stored row is updated in place, keeping its Id and any grants
            // attached to it.
            if (existingKeyed.TryGetValue((r.HttpMethod, r.Template, r.Area), out AegisRoute? stored))
            {
                // Re-seen routes are reactivated and record the latest discovery time.
                stored.LastSeenAt = r.LastSeenAt;
                // Reactivation undoes an earlier deactivation when a route reappears in a later
                // batch.
                stored.IsActive = true;
                stored.AllowAnonymous = r.AllowAnonymous;
                stored.ControllerType = r.ControllerType;
                stored.ControllerName = r.ControllerName;
                stored.ActionName = r.ActionName;
                stored.DisplayName = r.DisplayName;
                stored.AssemblyName = r.AssemblyName;
                // Only a changed signature can bring in default permissions, and only when the
                // stored route has none, so grants already on a route are never replaced or
                // merged.
                if (stored.Signature != r.Signature)
                {
                    stored.Signature = r.Signature;
                    // Copy any new default permissions supplied by the discoverer.
                    if (stored.RoutePermissions.Count == 0)
                    {
                        foreach (RoutePermission rp in r.RoutePermissions) stored.RoutePermissions.Add(rp);
                    }
                }
            }
            else
            {
                // New routes are added together with their own RoutePermissions rows.
                await _db.Routes.AddAsync(r, ct);
            }
        }

        // Mark unmentioned routes of the batch's own kind (pages or discovered) as inactive
        // (don't delete permission grants); the other kind's routes stay as they are.
        bool pageBatch = routes.All(r => r.IsFrontend);
        // All returns true for an empty batch, so an empty batch counts as a page batch and every
        // stored frontend route is flagged inactive; a mixed batch counts as discovered, which
        // leaves frontend routes untouched.
        foreach (AegisRoute route in existing)
        {
            if (route.IsFrontend == pageBatch && !liveKeys.Contains((route.HttpMethod, route.Template, route.Area)))
            {
                // Only the flag changes; the row and its permission and role links remain, so a
                // later batch can reactivate the route with its grants intact.
                route.IsActive = false;
            }
        }
    }

    /// <summary>
    /// Keys drop Area, so when two active routes share method and template, the one enumerated
    /// later overwrites the earlier; routes with no permissions still get an empty list.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string Method, string Template), IReadOnlyList<RoutePermission>>> GetRoutePermissionsAsync(CancellationToken ct = default)
    {
        // Only active routes are loaded.
        List<AegisRoute> routes = await _db.Routes.AsNoTracking()
            .Where(r => r.IsActive)
            .Include(r => r.RoutePermissions)
            .ToListAsync(ct);
        var dict = new Dictionary<(string, string), IReadOnlyList<RoutePermission>>();
        foreach (AegisRoute r in routes)
        {
            // ToList copies the collection into a list typed as IReadOnlyList for the result.
            dict[(r.HttpMethod, r.Template)] = r.RoutePermissions.ToList();
        }
        return dict;
    }

    /// <summary>
    /// Keyed like GetRoutePermissionsAsync, with the same overwrite on a shared method and
    /// template.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string Method, string Template), IReadOnlyList<RouteRole>>> GetRouteRolesAsync(CancellationToken ct = default)
    {
        // Only active routes with at least one role mapping are returned.
        List<AegisRoute> routes = await _db.Routes.AsNoTracking()
            .Where(r => r.IsActive)
            .Include(r => r.RouteRoles)
            .ToListAsync(ct);
        Dictionary<(string Method, string Template), IReadOnlyList<RouteRole>> dict = new();
        foreach (AegisRoute r in routes)
        {
            // Unlike the permission map, routes with no role mappings are left out, so a missing
            // key means no role rule.
            if (r.RouteRoles.Count > 0)
            {
                dict[(r.HttpMethod, r.Template)] = r.RouteRoles.ToList();
            }
        }
        return dict;
    }

    // ---- Refresh tokens ----

    public Task<RefreshToken?> GetRefreshTokenAsync(string tokenHash, CancellationToken ct = default) =>
        _db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == tokenHash, ct);

    /// <summary>
    /// Tokens are loaded tracked and sorted newest first in memory after the query.
    /// </summary>
    public async Task<IReadOnlyList<RefreshToken>> ListRefreshTokensForUserAsync(Guid userId, CancellationToken ct = default) =>
        (await _db.RefreshTokens.Where(t => t.UserId == userId).ToListAsync(ct))
            .OrderByDescending(t => t.CreatedAt)
            .ToList();

    public async Task AddRefreshTokenAsync(RefreshToken token, CancellationToken ct = default) =>
        await _db.RefreshTokens.AddAsync(token, ct);

    /// <summary>
    /// True when the underlying provider supports EF Core's
    /// <see cref="EntityFrameworkQueryableExtensions.ExecuteUpdateAsync{TSource}(IQueryable{TSource}, Action{Microsoft.EntityFrameworkCore.Query.UpdateSettersBuilder{TSource}}, CancellationToken)"/>.
    /// The in-memory test provider does not, so callers fall back to a change-tracker
    /// update path.
    /// </summary>
    private bool SupportsBulkUpdate =>
        _db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) != true;

    /// <summary>
    /// Revokes only a token that is still unrevoked; returns false when the hash is unknown or
    /// already revoked.
    /// </summary>
    public async Task<bool> TryRevokeRefreshTokenAsync(string tokenHash, string reason, CancellationToken ct = default)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (SupportsBulkUpdate)
        {
            // The RevokedAt filter makes this one conditional update in the database, so when two
            // calls race on the same hash only one sees a row affected.
            int updated = await _db.RefreshTokens
                .Where(t => t.TokenHash == tokenHash && t.RevokedAt == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(t => t.RevokedAt, now)
                    .SetProperty(t => t.RevokedReason, reason), ct);
            // A row count other than one gives false, including zero when another call already
            // revoked the token.
            return updated == 1;
        }

        RefreshToken token = await _db.RefreshTokens
            .FirstOrDefaultAsync(t => t.TokenHash == tokenHash && t.RevokedAt == null, ct);
        // Without bulk update the token is loaded and edited through the tracker instead.
        if (token is null) return false;
        token.RevokedAt = now;
        token.RevokedReason = reason;
        // This save commits every change staged on the context, not only this token.
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Records which token replaced an old one; there is no revoked filter, so revoked tokens are
    /// updated too, and an unknown hash changes nothing.
    /// </summary>
    public async Task SetReplacedByAsync(string oldHash, string newHash, CancellationToken ct = default)
    {
        if (SupportsBulkUpdate)
        {
            // Written to the database at once, outside the change tracker and SaveAsync.
            await _db.RefreshTokens
                .Where(t => t.TokenHash == oldHash)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.ReplacedByTokenHash, newHash), ct);
            return;
        }

        RefreshToken token = await _db.RefreshTokens
            .FirstOrDefaultAsync(t => t.TokenHash == oldHash, ct);
        if (token is null) return;
        token.ReplacedByTokenHash = newHash;
        // As in the revoke path, this saves every pending change on the context.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only staged; the revocations reach the database on the next SaveAsync, and the clock is read
    /// once per token, so timestamps within one family can differ slightly.
    /// </summary>
    public async Task RevokeTokenFamilyAsync(Guid familyId, string reason, CancellationToken ct = default)
    {
        List<RefreshToken> tokens = await _db.RefreshTokens
            .Where(t => t.FamilyId == familyId && t.RevokedAt == null)
            .ToListAsync(ct);
        foreach (RefreshToken t in tokens)
        {
            t.RevokedAt = DateTimeOffset.UtcNow;
            t.RevokedReason = reason;
        }
    }

    /// <summary>
    /// Same staging as the family revoke, scoped to all of a user's unrevoked tokens on every
    /// device.
    /// </summary>
    public async Task RevokeAllForUserAsync(Guid userId, string reason, CancellationToken ct = default)
    {
        List<RefreshToken> tokens = await _db.RefreshTokens
            .Where(t => t.UserId == userId && t.RevokedAt == null)
            .ToListAsync(ct);
        foreach (RefreshToken t in tokens)
        {
            t.RevokedAt = DateTimeOffset.UtcNow;
            t.RevokedReason = reason;
        }
    }

    /// <summary>
    /// Revokes all active refresh tokens for a specific device of a user.
    /// </summary>
    public async Task RevokeAllForDeviceAsync(Guid userId, string deviceId, string reason, CancellationToken ct = default)
    {
        // One timestamp is taken for the whole call, so every token revoked here shares the same
        // RevokedAt.
        var now = DateTimeOffset.UtcNow;
        if (SupportsBulkUpdate)
        {
            // Immediate bulk update; tokens already revoked keep their original time and reason.
            await _db.RefreshTokens
                .Where(t => t.UserId == userId && t.DeviceId == deviceId && t.RevokedAt == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(t => t.RevokedAt, now)
                    .SetProperty(t => t.RevokedReason, reason), ct);
            return;
        }

        List<RefreshToken> tokens = await _db.RefreshTokens
            .Where(t => t.UserId == userId && t.DeviceId == deviceId && t.RevokedAt == null)
            .ToListAsync(ct);
        foreach (RefreshToken t in tokens)
        {
            t.RevokedAt = now;
            t.RevokedReason = reason;
        }
        // The tracker path saves itself so both paths leave the revocations committed when the
        // call returns.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Looks up an external login bind by provider/key.</summary>
    public Task<ExternalLogin?> GetExternalLoginAsync(string provider, string providerKey, CancellationToken ct = default) =>
        _db.ExternalLogins.FirstOrDefaultAsync(e => e.Provider == provider && e.ProviderKey == providerKey, ct);

    /// <summary>Adds an external login bind.</summary>
    public async Task AddExternalLoginAsync(ExternalLogin login, CancellationToken ct = default) =>
        await _db.ExternalLogins.AddAsync(login, ct);

    /// <summary>Records a login attempt.</summary>
    public async Task AddAttemptAsync(LoginAttempt attempt, CancellationToken ct = default) =>
        await _db.LoginAttempts.AddAsync(attempt, ct);

    /// <summary>Records an audit event.</summary>
    public async Task AddAuditAsync(AuditLog audit, CancellationToken ct = default) =>
        await _db.AuditLogs.AddAsync(audit, ct);

    /// <summary>Lists recent audit entries (descending by creation time).</summary>
    public async Task<IReadOnlyList<AuditLog>> ListAuditAsync(int skip, int take, CancellationToken ct = default)
    {
        // SQLite cannot ORDER BY DateTimeOffset, so sorting happens in memory there.
        if (_db.Database.ProviderName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true)
        {
            // The whole audit table is loaded, then sorted and paged in memory, so this path's
            // cost grows with table size.
            return (await _db.AuditLogs.AsNoTracking().ToListAsync(ct))
                .OrderByDescending(a => a.CreatedAt)
                .Skip(skip).Take(take).ToList();
        }

        // Other providers sort and page in the database query.
        return await _db.AuditLogs.AsNoTracking()
            .OrderByDescending(a => a.CreatedAt)
            .Skip(skip).Take(take).ToListAsync(ct);
    }

    // ---- Policies (ABAC) ----
    public async Task<IReadOnlyList<AegisPolicy>> ListPoliciesAsync(CancellationToken ct = default) =>
        await _db.Policies.AsNoTracking()
            .Include(p => p.Rules.OrderBy(r => r.Order))
            .OrderBy(p => p.Priority).ThenBy(p => p.Name)
            .ToListAsync(ct);

    /// <summary>
    /// The ordered Include sorts each policy's rules by Order as they load, so evaluators receive
    /// them in sequence without sorting.
    /// </summary>
    public Task<AegisPolicy?> GetPolicyAsync(Guid id, CancellationToken ct = default) =>
        _db.Policies
            .Include(p => p.Rules.OrderBy(r => r.Order))
            .FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Exact match on Name, rules ordered the same way.
    /// </summary>
    public Task<AegisPolicy?> GetPolicyByNameAsync(string name, CancellationToken ct = default) =>
        _db.Policies
            .Include(p => p.Rules.OrderBy(r => r.Order))
            .FirstOrDefaultAsync(p => p.Name == name, ct);

    public async Task AddPolicyAsync(AegisPolicy policy, CancellationToken ct = default) =>
        await _db.Policies.AddAsync(policy, ct);

    public Task UpdatePolicyAsync(AegisPolicy policy, CancellationToken ct = default)
    {
        _db.Policies.Update(policy);
        return Task.CompletedTask;
    }

    public async Task DeletePolicyAsync(Guid id, CancellationToken ct = default)
    {
        // Missing ids are ignored; only the policy row's removal is staged here.
        AegisPolicy policy = await _db.Policies.FindAsync([id], ct);
        if (policy is not null)
        {
            _db.Policies.Remove(policy);
        }
    }

    /// <summary>
    /// Staged full replacement: all current rules for the policy are removed and the new ones
    /// added, so an empty sequence clears them and one SaveAsync applies both parts.
    /// </summary>
    public async Task ReplacePolicyRulesAsync(Guid policyId, IEnumerable<AegisPolicyRule> newRules, CancellationToken ct = default)
    {
        List<AegisPolicyRule> existing = await _db.PolicyRules
            .Where(r => r.PolicyId == policyId).ToListAsync(ct);
        if (existing.Count > 0)
        {
            _db.PolicyRules.RemoveRange(existing);
        }
        foreach (AegisPolicyRule rule in newRules)
        {
            // The policy id is overwritten on each rule, so whatever PolicyId a rule carried is
            // replaced.
            rule.PolicyId = policyId;
            await _db.PolicyRules.AddAsync(rule, ct);
        }
    }

    /// <summary>
    /// Only active policies are loaded, with ordered rules, so routes whose policies are all
    /// inactive are missing from the map.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetRoutePoliciesAsync(CancellationToken ct = default)
    {
        List<RoutePolicy> rows = await _db.RoutePolicies
            .Include(rp => rp.Policy).ThenInclude(p => p.Rules.OrderBy(r => r.Order))
            .Where(rp => rp.Policy.IsActive)
            .AsNoTracking()
            .ToListAsync(ct);
        // Grouping gives one list per route, sorted by Priority; OrderBy is stable, so equal
        // priorities keep query order.
        return rows
            .GroupBy(rp => rp.RouteId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<AegisPolicy>)g.Select(rp => rp.Policy).OrderBy(p => p.Priority).ToList());
    }

    /// <summary>
    /// Same shape as the route policy map, keyed by menu id.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetMenuPoliciesAsync(CancellationToken ct = default)
    {
        List<MenuPolicy> rows = await _db.MenuPolicies
            .Include(mp => mp.Policy).ThenInclude(p => p.Rules.OrderBy(r => r.Order))
            .Where(mp => mp.Policy.IsActive)
            .AsNoTracking()
            .ToListAsync(ct);
        return rows
            .GroupBy(mp => mp.MenuId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<AegisPolicy>)g.Select(mp => mp.Policy).OrderBy(p => p.Priority).ToList());
    }

    /// <summary>
    /// Same shape again, keyed by role id, active policies only.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>>> GetRolePoliciesAsync(CancellationToken ct = default)
    {
        List<RolePolicy> rows = await _db.RolePolicies
            .Include(rp => rp.Policy).ThenInclude(p => p.Rules.OrderBy(r => r.Order))
            .Where(rp => rp.Policy.IsActive)
            .AsNoTracking()
            .ToListAsync(ct);
        return rows
            .GroupBy(rp => rp.RoleId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<AegisPolicy>)g.Select(rp => rp.Policy).OrderBy(p => p.Priority).ToList());
    }

    /// <summary>
    /// Links policies to a route. With replace, links not in the list are removed; in both modes
    /// listed policies not yet linked are added, and everything is staged until SaveAsync.
    /// </summary>
    public async Task AssignRoutePoliciesAsync(Guid routeId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default)
    {
        if (replace)
        {
            List<RoutePolicy> existing = await _db.RoutePolicies.Where(rp => rp.RouteId == routeId).ToListAsync(ct);
            _db.RoutePolicies.RemoveRange(existing.Where(rp => !policyIds.Contains(rp.PolicyId)));
        }
        // This reads stored rows, which still include links staged for removal; that is harmless
        // because removed ids are not in the list. Example: stored {P1, P2}, request {P2, P3} with
        // replace removes P1 and adds P3, giving {P2, P3}; without replace the result is {P1, P2,
        // P3}.
        List<Guid> already = await _db.RoutePolicies.Where(rp => rp.RouteId == routeId).Select(rp => rp.PolicyId).ToListAsync(ct);
        // Distinct stops an id repeated in the request from being added twice.
        foreach (Guid pid in policyIds.Distinct())
        {
            if (!already.Contains(pid))
            {
                _db.RoutePolicies.Add(new RoutePolicy
                {
                    RouteId = routeId,
                    PolicyId = pid,
                });
            }
        }
    }

    /// <summary>
    /// Identical flow for menus: optional pruning, then staged adds of any listed policy not
    /// already linked.
    /// </summary>
    public async Task AssignMenuPoliciesAsync(Guid menuId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default)
    {
        if (replace)
        {
            List<MenuPolicy> existing = await _db.MenuPolicies.Where(mp => mp.MenuId == menuId).ToListAsync(ct);
            _db.MenuPolicies.RemoveRange(existing.Where(mp => !policyIds.Contains(mp.PolicyId)));
        }
        List<Guid> already = await _db.MenuPolicies.Where(mp => mp.MenuId == menuId).Select(mp => mp.PolicyId).ToListAsync(ct);
        foreach (Guid pid in policyIds.Distinct())
        {
            if (!already.Contains(pid))
            {
                _db.MenuPolicies.Add(new MenuPolicy
                {
                    MenuId = menuId,
                    PolicyId = pid,
                });
            }
        }
    }

    /// <summary>
    /// Identical flow for roles, with the same pruning and deduplication rules.
    /// </summary>
    public async Task AssignRolePoliciesAsync(Guid roleId, IReadOnlyList<Guid> policyIds, bool replace, CancellationToken ct = default)
    {
        if (replace)
        {
            List<RolePolicy> existing = await _db.RolePolicies.Where(rp => rp.RoleId == roleId).ToListAsync(ct);
            _db.RolePolicies.RemoveRange(existing.Where(rp => !policyIds.Contains(rp.PolicyId)));
        }
        List<Guid> already = await _db.RolePolicies.Where(rp => rp.RoleId == roleId).Select(rp => rp.PolicyId).ToListAsync(ct);
        foreach (Guid pid in policyIds.Distinct())
        {
            if (!already.Contains(pid))
            {
                _db.RolePolicies.Add(new RolePolicy
                {
                    RoleId = roleId,
                    PolicyId = pid,
                });
            }
        }
    }

    /// <summary>Commits pending changes.</summary>
    public Task<int> SaveAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
