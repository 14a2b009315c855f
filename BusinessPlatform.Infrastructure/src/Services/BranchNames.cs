using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Resolves branch ids to display names for multi-branch UI badges.
/// Single-branch businesses get an empty map — no badge is rendered,
/// leaving the single-branch experience untouched.
/// </summary>
internal static class BranchNames
{
    public static async Task<Dictionary<Guid, string>> ForAsync(
        AppDbContext db, IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null ids are dropped and duplicates removed; an empty result skips both queries.
        var wanted = ids.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        if (wanted.Count == 0) return new();
        // Counted with query filters applied, so fewer than two visible branches means one-branch
        // business: return empty, no labels.
        if (await db.Branches.AsNoTracking().CountAsync(ct) < 2) return new();
        // Query filters are ignored here, so the business match is stated explicitly in the Where.
        return await db.Branches.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.BusinessId == db.CurrentBusinessId && wanted.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);
    }
}
