using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Role assignment for the member CRUD surface — one role per member, assignable roles
/// only, and the plan gate that goes with the vehicle-sales tier.
///
/// Kept in one place so that every member endpoint applies the same assignment-safety
/// rule: never the Owner role, never the Affiliate role. The Owner walls here are a
/// security invariant, not a permission list.
/// </summary>
internal static class MemberRoleAssignment
{
    /// <summary>
    /// The plan refusal for giving someone the SalesRep role, or null when the caller's
    /// plan may have one. The refusal body carries both the Bangla and the English text.
    /// </summary>
    public static async Task<Error?> PlanRefusalAsync(
        string? roleName,
        IEntitlementService entitlements,
        Guid callerId,
        CancellationToken ct) =>
        !string.Equals(roleName, "SalesRep", StringComparison.OrdinalIgnoreCase)
            || await entitlements.HasFeatureAsync(callerId, "multi_warehouse", ct)
                ? null
                : Error.Forbidden(
                    "SR / DSR ভ্যান বিক্রি গ্রোথ প্ল্যান থেকে পাওয়া যায় (এতে গুদাম লাগে)। প্ল্যান আপগ্রেড করুন। "
                    + "SR / DSR van sales come with the Growth plan and up (it needs a warehouse). "
                    + "Upgrade the plan to add one.");

    /// <summary>
    /// The roles an owner may assign: not system roles, and never the Owner role — an
    /// Owner is made by becoming one, not by being assigned one.
    /// </summary>
    internal static IQueryable<AegisRole> Assignable(AegisDbContext aegis) =>
        aegis.Roles.Where(r =>
            !r.IsSystem && r.NormalizedName != "Owner".ToUpperInvariant()
                        // A business must never be able to mint an Affiliate.
                        && r.NormalizedName != "Affiliate".ToUpperInvariant());

    /// <summary>
    /// One role per member. Replaces the row that already holds an ASSIGNABLE role but
    /// never touches an Owner row: an Owner may carry extra roles. Stray assignable rows
    /// fold into the single assignable row rather than piling up beside it.
    /// </summary>
    /// <param name="assignableRoleIds">
    /// The caller may pass <see cref="Assignable"/>'s id set when it already holds it —
    /// saves a query per assignment. Null means "query it".
    /// </param>
    internal static async Task SetSingleRoleAsync(
        AegisDbContext aegis, Guid userId, Guid roleId,
        IReadOnlyCollection<Guid>? assignableRoleIds, CancellationToken ct)
    {
        // An empty list passed in means no row counts as assignable, so the new row is added and
        // nothing is removed.
        var assignable = assignableRoleIds
            ?? await Assignable(aegis).Select(r => r.Id).ToListAsync(ct);

        // Only rows for assignable roles are loaded, so Owner, Affiliate and system-role rows are
        // never removed here.
        var held = await aegis.UserRoles
            .Where(ur => ur.UserId == userId && assignable.Contains(ur.RoleId))
            .ToListAsync(ct);
        // Swap only the assignable rows that aren't already the right one.
        foreach (var ur in held.Where(ur => ur.RoleId != roleId))
            aegis.UserRoles.Remove(ur);
        // If the user already holds roleId, it is kept and only the other assignable rows go, so a
        // repeat call changes nothing. Nothing is saved here; the caller must call SaveChanges.
        if (held.All(ur => ur.RoleId != roleId))
            aegis.UserRoles.Add(new UserRole
            {
                UserId = userId,
                RoleId = roleId,
                AssignedAt = DateTimeOffset.UtcNow
            });
    }

    /// <summary>
    /// Drop an account's Owner role — the de-escalation for a user who now runs under
    /// Affiliate. A partner owns nothing; leaving the Owner role behind would keep the
    /// Owner tier on.
    /// </summary>
    internal static async Task DropOwnerRoleAsync(
        AegisDbContext aegis, Guid userId, CancellationToken ct)
    {
        // The nullable projection lets a missing Owner role come back as null rather than
        // Guid.Empty.
        var ownerRoleId = await aegis.Roles
            .Where(r => r.NormalizedName == "Owner".ToUpperInvariant())
            .Select(r => (Guid?)r.Id)
            .FirstOrDefaultAsync(ct);
        // No Owner role defined means there is nothing to drop, and this returns without error.
        if (ownerRoleId is not { } id) return;

        var held = await aegis.UserRoles
            .Where(ur => ur.UserId == userId && ur.RoleId == id)
            .ToListAsync(ct);
        // Removal is only tracked; the caller's SaveChanges makes it happen.
        if (held.Count > 0) aegis.UserRoles.RemoveRange(held);
    }

    /// <summary>
    /// True when the user is the OWNER of at least one non-deleted business. Unfiltered on
    /// purpose: ownership outlives the tenancy filter.
    /// </summary>
    internal static Task<bool> OwnsABusinessAsync(AppDbContext db, Guid userId, CancellationToken ct) =>
        db.Businesses
            .IgnoreQueryFilters()
            .AnyAsync(b => b.OwnerUserId == userId && !b.IsDeleted, ct);

    /// <summary>
    /// True when the user is an active member of a non-deleted business other than
    /// <paramref name="businessId"/> that has a different owner. Unfiltered, like
    /// <see cref="OwnsABusinessAsync"/>: the other business is outside the current tenant.
    /// </summary>
    internal static async Task<bool> WorksForAnotherOwnerAsync(
        AppDbContext db, Guid userId, Guid businessId, CancellationToken ct)
    {
        var ownerUserId = await db.Businesses
            .IgnoreQueryFilters()
            .Where(b => b.Id == businessId)
            .Select(b => (Guid?)b.OwnerUserId)
            .FirstOrDefaultAsync(ct);

        return await (
            from m in db.BusinessMembers.IgnoreQueryFilters()
            join b in db.Businesses.IgnoreQueryFilters() on m.BusinessId equals b.Id
            where m.AegisUserId == userId && m.IsActive && m.BusinessId != businessId
                && !b.IsDeleted && b.OwnerUserId != ownerUserId
            select m.Id)
            .AnyAsync(ct);
    }

    /// <summary>
    /// True when the user owns no live business and is an active member of a live business
    /// someone else owns — personnel of another business. Unfiltered like
    /// <see cref="OwnsABusinessAsync"/>.
    /// </summary>
    internal static async Task<bool> IsStaffOfAnotherAsync(AppDbContext db, Guid userId, CancellationToken ct) =>
        !await OwnsABusinessAsync(db, userId, ct)
        && await db.BusinessMembers
            .IgnoreQueryFilters()
            .Where(m => m.AegisUserId == userId && m.IsActive)
            .Join(db.Businesses.IgnoreQueryFilters(), m => m.BusinessId, b => b.Id, (m, b) => b)
            .AnyAsync(b => !b.IsDeleted && b.OwnerUserId != userId, ct);
}
