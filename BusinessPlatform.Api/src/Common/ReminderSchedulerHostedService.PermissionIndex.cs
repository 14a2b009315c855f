/*
 * Builds, for a batch of users, the set of named permissions each holds and which of them have the
 * super-admin role, reading the security database with no-tracking queries. Role-based grants are
 * collected first, then direct grant overrides are added, and deny overrides are removed last.
 * This means a deny beats any grant. Results are keyed by permission name.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    private static async Task<PermissionIndex> LoadPermissionIndexAsync(
        AegisDbContext aegis,
        List<string> permissionNames,
        List<Guid> userIds,
        CancellationToken ct)
    {
        var byUser = new Dictionary<Guid, HashSet<string>>();
        // Either empty list means nothing can match, so every query is skipped.
        if (userIds.Count == 0 || permissionNames.Count == 0)
        {
            return new PermissionIndex(byUser, new HashSet<Guid>());
        }

        var permissions = await aegis.Permissions.AsNoTracking()
            .Where(p => permissionNames.Contains(p.Name))
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(ct);
        // Only requested names that exist in the database resolve to ids. Unknown names simply
        // never appear in the result.
        var nameById = permissions.ToDictionary(p => p.Id, p => p.Name);
        var permIds = permissions.Select(p => p.Id).ToList();
        if (permIds.Count == 0)
        {
            return new PermissionIndex(byUser, new HashSet<Guid>());
        }

        // Distinct collapses the duplicate rows produced when two of a user's roles grant the same
        // permission.
        var rolePermissions = await (
                from ur in aegis.UserRoles.AsNoTracking()
                join rp in aegis.RolePermissions.AsNoTracking() on ur.RoleId equals rp.RoleId
                where userIds.Contains(ur.UserId) && permIds.Contains(rp.PermissionId)
                select new { ur.UserId, rp.PermissionId })
            .Distinct()
            .ToListAsync(ct);

        var overrides = await (
                from up in aegis.UserPermissions.AsNoTracking()
                where userIds.Contains(up.UserId) && permIds.Contains(up.PermissionId)
                select new { up.UserId, up.PermissionId, up.Grant })
            .ToListAsync(ct);

        // Super-admin membership is found separately and does not depend on the requested
        // permissions.
        var superAdmins = (await (
                from ur in aegis.UserRoles.AsNoTracking()
                join r in aegis.Roles.AsNoTracking() on ur.RoleId equals r.Id
                where userIds.Contains(ur.UserId) && r.NormalizedName == SuperAdminNormalisedName
                select ur.UserId)
            .Distinct()
            .ToListAsync(ct)).ToHashSet();

        foreach (var item in rolePermissions)
        {
            AddPermission(item.UserId, item.PermissionId);
        }
        foreach (var item in overrides.Where(o => o.Grant))
        {
            AddPermission(item.UserId, item.PermissionId);
        }
        // This runs after both grant loops. For example, if a role grants X and the user has a
        // Grant=false override on X, X is removed.
        foreach (var item in overrides.Where(o => !o.Grant))
        {
            // A user with no granted set has nothing to remove.
            if (nameById.TryGetValue(item.PermissionId, out var name) && byUser.TryGetValue(item.UserId, out var names))
            {
                names.Remove(name);
            }
        }

        return new PermissionIndex(byUser, superAdmins);

        // Creates a user's set on first grant, so only users holding at least one permission get
        // an entry.
        void AddPermission(Guid userId, Guid permissionId)
        {
            if (!nameById.TryGetValue(permissionId, out var name))
            {
                return;
            }
            if (!byUser.TryGetValue(userId, out var names))
            {
                names = new HashSet<string>();
                byUser[userId] = names;
            }
            names.Add(name);
        }
    }
}
