/*
 * Maps each given unit id to its symbol, dropping empty and duplicate ids first and returning an
 * empty dictionary without querying when none remain; ids with no stored unit are absent from the
 * result.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public static class UnitSymbolLookup
{
    public static async Task<Dictionary<Guid, string>> LoadAsync(
        AppDbContext db,
        IEnumerable<Guid> unitIds,
        CancellationToken ct)
    {
        var ids = unitIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        // Catalog singletons can be marked deleted while sales snapshots still reference their unit id.
        return await db.Units.AsNoTracking()
            .IgnoreQueryFilters()
            .Where(u => ids.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
    }
}
