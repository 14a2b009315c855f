/*
 * After a business is purged, removes its stored authorization policies from Aegis and strips
 * business staff roles from former members who are no longer active in any business. Policy
 * cleanup runs first and does not depend on the member list. Role cleanup then checks memberships
 * that survived the purge. Affected cache entries are cleared so later reads reload without the
 * removed data.
 */
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Security.DataOps;

/// <summary>Cleans up what the purge leaves behind in Aegis: the authorization policies the business builder stored under its key prefix, and the business staff roles now stranded on users no business reaches. Runs after the purge so staff still listed under a surviving business keep their roles.</summary>
public sealed class AegisBusinessPurgeHook : IBusinessPurgeHook
{
    private readonly AegisDbContext _aegis;
    private readonly AppDbContext _db;
    private readonly Aegis.Security.Core.Abstractions.IAegisCache _cache;
    private readonly ILogger<AegisBusinessPurgeHook> _log;

    public AegisBusinessPurgeHook(AegisDbContext aegis, AppDbContext db,
        Aegis.Security.Core.Abstractions.IAegisCache cache, ILogger<AegisBusinessPurgeHook> log)
    { _aegis = aegis; _db = db; _cache = cache; _log = log; }

    public async Task AfterPurgeAsync(Guid businessId, IReadOnlyCollection<Guid> memberUserIds, CancellationToken ct)
    {
        // The N format writes the Guid as 32 hex digits without hyphens, so only names starting
        // "biz-", those digits and a hyphen match.
        var prefix = $"biz-{businessId:N}-";
        var policyIds = await _aegis.Policies.Where(p => p.Name.StartsWith(prefix)).Select(p => p.Id).ToListAsync(ct);
        if (policyIds.Count > 0)
        {
            // Route links and rules go before the policies they reference, so no remaining row
            // points at a deleted policy.
            await _aegis.RoutePolicies.Where(rp => policyIds.Contains(rp.PolicyId)).ExecuteDeleteAsync(ct);
            await _aegis.Set<AegisPolicyRule>().Where(r => policyIds.Contains(r.PolicyId)).ExecuteDeleteAsync(ct);
            await _aegis.Policies.Where(p => policyIds.Contains(p.Id)).ExecuteDeleteAsync(ct);
            await _cache.RemoveAsync("aegis:policies", ct);
        }
        if (memberUserIds.Count == 0) return;

        // IgnoreQueryFilters counts memberships in every business. Only active memberships keep a
        // user.
        var stillMember = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => memberUserIds.Contains(m.AegisUserId) && m.IsActive)
            .Select(m => m.AegisUserId).Distinct().ToListAsync(ct);
        // Example: members {A, B}, with A still active elsewhere, gives orphaned {B}.
        var orphaned = memberUserIds.Except(stillMember).ToList();
        if (orphaned.Count == 0) return;

        var assignable = await MemberRoleAssignment.Assignable(_aegis).Select(r => r.Id).ToListAsync(ct);
        // Only roles from the assignable staff set are deleted. A user's other roles stay.
        var roles = await _aegis.UserRoles.Where(ur => orphaned.Contains(ur.UserId) && assignable.Contains(ur.RoleId)).ExecuteDeleteAsync(ct);
        var overrides = await _aegis.UserPermissions.Where(up => orphaned.Contains(up.UserId)).ExecuteDeleteAsync(ct);
        // Per-user permission and menu caches are cleared so the removals take effect on the next
        // lookup.
        foreach (var uid in orphaned)
        { await _cache.RemoveAsync(Aegis.Security.Core.Constants.CacheKeys.PermsForUser(uid), ct); await _cache.RemoveAsync(Aegis.Security.Core.Constants.CacheKeys.MenuForUser(uid), ct); }
        _log.LogInformation("Business {BusinessId} purge: removed {Policies} policies; {Roles} staff role(s) and {Overrides} permission override(s) from {Users} user(s) left with no business.",
            businessId, policyIds.Count, roles, overrides, orphaned.Count);
    }
}
