/*
 * Branch-keyed warehouse queries: Scope builds a deferred id filter, while MakeDefaultAsync and
 * HasDefaultAsync keep and check one default per branch, with a null branch treated as its own
 * group.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal static class WarehouseRules
{
    public static IQueryable<Guid>? Scope(AppDbContext db, Guid? branch, Guid? warehouseId = null)
    {
        if (branch == null && warehouseId == null)
        {
            // Null means no warehouse filter applies, which differs from returning an empty query.
            return null;
        }

        var q = db.Warehouses.AsNoTracking();
        // A named warehouse also passes when it has no branch, e.g. branch B with a BranchId of
        // null still matches.
        q = warehouseId != null
            ? q.Where(w => w.Id == warehouseId && (branch == null || w.BranchId == branch || w.BranchId == null))
            : q.Where(w => w.BranchId == branch);
        return q.Select(w => w.Id);
    }

    /// <summary>
    /// Makes {keep} its branch' unique default. Two steps because of the DB
    /// invariant (at most one IsDefault per branch).
    /// </summary>
    public static async Task MakeDefaultAsync(AppDbContext db, Warehouse keep, CancellationToken ct)
    {
        var branch = keep.BranchId;
        var others = await db.Warehouses
            .Where(w => w.Id != keep.Id && w.IsDefault
                && (branch == null ? w.BranchId == null : w.BranchId == branch))
            .ToListAsync(ct);
        foreach (var w in others)
        {
            w.IsDefault = false;
        }

        // Clearing keep too means the first save leaves the branch with no default, and the second
        // save sets keep alone.
        keep.IsDefault = false;
        await db.SaveChangesAsync(ct);
        keep.IsDefault = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// exceptId leaves out the warehouse being edited so it never counts itself.
    /// </summary>
    public static Task<bool> HasDefaultAsync(AppDbContext db, Guid? branch, Guid exceptId, CancellationToken ct) =>
        db.Warehouses.AnyAsync(w => w.Id != exceptId && w.IsDefault
            && (branch == null ? w.BranchId == null : w.BranchId == branch), ct);
}
