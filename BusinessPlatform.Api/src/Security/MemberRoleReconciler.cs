/*
 * Runs a one-time role reconciliation when the host starts: StartAsync passes SeedAsync to
 * ClusterLock.RunAsync, keyed by the class name. SeedAsync resolves both database contexts and the
 * permission evaluator from a fresh scope, and RunAsync does the work. RunAsync reads active
 * member rows, owners of non-deleted businesses and all Aegis roles, then edits the staff
 * accounts' tracked UserRole rows in memory. All edits are saved in one SaveChangesAsync call
 * before any permission cache is invalidated.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;

using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Npgsql;

using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// On startup, under a cluster-wide lock, converges the persisted Aegis role
/// assignments of active staff members: the Owner grant is removed from any staff
/// account that does not own a non-deleted business, and a staff account holding several
/// assignable roles is trimmed to the single role named on its member row.
/// Permission caches of every changed account are evicted afterwards.
/// </summary>
public sealed class MemberRoleReconciler : IHostedService
{
	private readonly IServiceScopeFactory _scopes;
	private readonly NpgsqlDataSource _db;
	private readonly ILogger<MemberRoleReconciler> _log;

	public MemberRoleReconciler(
		IServiceScopeFactory scopes,
		NpgsqlDataSource db,
		ILogger<MemberRoleReconciler> log)
	{
		_scopes = scopes;
		_db = db;
		_log = log;
	}

	public Task StartAsync(CancellationToken ct) =>
		ClusterLock.RunAsync(_db, nameof(MemberRoleReconciler), SeedAsync, ct);

	private async Task SeedAsync(CancellationToken ct)
	{
		try
		{
			using var scope = _scopes.CreateScope();
			var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
			var aegis = scope.ServiceProvider.GetRequiredService<AegisDbContext>();
			var permissions = scope.ServiceProvider.GetRequiredService<IPermissionEvaluator>();
			await RunAsync(db, aegis, permissions, ct);
		}
		catch (Exception ex)
		{
			// Every exception, cancellation included, is logged here and not rethrown.
			_log.LogError(ex, "Member role reconciliation failed.");
		}
	}

	internal async Task RunAsync(
		AppDbContext db,
		AegisDbContext aegis,
		IPermissionEvaluator permissions,
		CancellationToken ct)
	{
		var memberRows = await db.BusinessMembers
			.AsNoTracking()
			.IgnoreQueryFilters()
			.Where(m => m.IsActive)
			.Select(m => new { m.AegisUserId, m.RoleName })
			.ToListAsync(ct);

		// With no active member rows there are no staff accounts, so Aegis is never queried.
		if (memberRows.Count == 0) return; // nothing to reconcile

		var emailUserIds = await db.Businesses
			.AsNoTracking()
			.IgnoreQueryFilters()
			.Where(b => !b.IsDeleted)
			.Select(b => b.OwnerUserId)
			.Distinct()
			.ToListAsync(ct);

		var emailUserIdSet = emailUserIds.ToHashSet();

		var roles = await aegis.Roles
			.AsNoTracking()
			.Select(r => new { r.Id, r.Name, r.NormalizedName, r.IsSystem })
			.ToListAsync(ct);

		// Stays null when no Owner role exists, and then the Owner-removal step below is skipped.
		var ownerRoleId = roles
			.FirstOrDefault(r => r.NormalizedName == "Owner".ToUpperInvariant())
			?.Id;

		var assignableIds = roles
			.Where(r => !r.IsSystem &&
						r.NormalizedName != "Owner".ToUpperInvariant() &&
						r.NormalizedName != "Affiliate".ToUpperInvariant())
			.ToDictionary(r => r.Id, r => r.NormalizedName);

		// If two assignable roles share a normalized name, the first one enumerated becomes the
		// kept role for that name.
		var assignableNameToId = assignableIds
			.GroupBy(kv => kv.Value, StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);

		// A user with two active member rows, for example in two businesses, gets no intended role
		// here. Such a user only loses the Owner grant and keeps every assignable role.
		// Upper-casing matches the way "Owner" is compared against NormalizedName.
		var intendedByUser = memberRows
			.GroupBy(m => m.AegisUserId)
			.Where(g => g.Count() == 1 && !string.IsNullOrWhiteSpace(g.First().RoleName))
			.ToDictionary(g => g.Key, g => g.First().RoleName!.ToUpperInvariant());

		var staffUserIds = memberRows.Select(m => m.AegisUserId).Distinct().ToList();

		// Queried with tracking so that the Remove calls below delete these rows on save.
		var allUserRoles = await aegis.UserRoles
			.Where(ur => staffUserIds.Contains(ur.UserId))
			.ToListAsync(ct);

		var touchedUserIds = new HashSet<Guid>();

		// Users with no UserRole rows form no group, so no role is ever added for them.
		foreach (var group in allUserRoles.GroupBy(ur => ur.UserId))
		{
			var uid = group.Key;
			// Accounts that own a non-deleted business are skipped entirely, keeping both their Owner grant
			// and all assignable roles.
			if (emailUserIdSet.Contains(uid)) continue;

			if (ownerRoleId is Guid oid)
			{
				foreach (var o in group.Where(ur => ur.RoleId == oid))
				{
					aegis.UserRoles.Remove(o);
					touchedUserIds.Add(uid);
				}
			}

			if (!intendedByUser.TryGetValue(uid, out var wantName)) continue;
			// An intended name that is not assignable, such as Owner or an unknown role, leaves
			// the account's assignable roles untouched.
			if (!assignableNameToId.TryGetValue(wantName, out var keepId)) continue;
			var assignableHeld = group.Where(ur => assignableIds.ContainsKey(ur.RoleId)).ToList();
			var extras = assignableHeld.Where(ur => ur.RoleId != keepId).ToList();
			// Example: wanting MANAGER while holding only Manager, or holding no assignable role
			// at all, yields no extras and no change.
			if (extras.Count == 0) continue;

			// The kept role is added only while extras are being removed, so the account is never
			// left without its intended role.
			if (!assignableHeld.Any(ur => ur.RoleId == keepId))
			{
				aegis.UserRoles.Add(new UserRole
				{
					UserId = uid,
					RoleId = keepId,
					AssignedAt = DateTimeOffset.UtcNow
				});
			}
			foreach (var extra in extras)
			{
				aegis.UserRoles.Remove(extra);
				touchedUserIds.Add(uid);
			}
		}

		// Nothing changed, so there is no save and no cache eviction.
		if (touchedUserIds.Count == 0) return;

		await aegis.SaveChangesAsync(ct);

		// Eviction runs after the save, so rebuilt caches read the persisted roles.
		foreach (var uid in touchedUserIds)
			await permissions.InvalidateAsync(uid, ct);

		_log.LogWarning(
			"Reconciled over-granted Aegis roles for {Count} staff account(s); their permission caches were evicted.",
			touchedUserIds.Count);
	}

	public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
