/*
 * Builds one page of production batches for the current business, limited to one branch when the
 * branch access supplies one. Batches are joined to their product and warehouse names, then
 * narrowed by search terms and an inclusive date range. They are counted before paging, then
 * sorted and paged. Variant names, unit symbols and per-batch line and output counts are then
 * fetched for that page's rows alone and merged into the list items.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductionService : IProductionService
{
    public async Task<PagedResult<ProductionListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var branchId = access.FilterBranchId;
        var tenant = _db.CurrentBusinessId;

        // Query filters are switched off, so each of the three sets is matched to the tenant by
        // hand. The inner joins drop any batch whose product or warehouse is not found for this
        // business.
        var query = _db.ProductionBatches.AsNoTracking().IgnoreQueryFilters()
            .Where(x => x.BusinessId == tenant
                && (branchId == null || x.BranchId == branchId))
            .Join(_db.Products.AsNoTracking().IgnoreQueryFilters()
                .Where(x => x.BusinessId == tenant),
                b => b.ProductId, p => p.Id, (b, p) => new { b, p })
            .Join(_db.Warehouses.AsNoTracking().IgnoreQueryFilters()
                .Where(x => x.BusinessId == tenant),
                h => h.b.WarehouseId, w => w.Id,
                (h, w) => new { h.b, Product = h.p.Name, Warehouse = w.Name, h.p.BaseUnitId });

        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                query = query.Where(x => EF.Functions.ILike(x.b.Number, pat, "\\")
                    || EF.Functions.ILike(x.Product, pat, "\\"));
        // Both bounds are inclusive, so setting From and To to the same day returns only that
        // day's batches.
        if (page.From is DateOnly from) query = query.Where(x => x.b.Date >= from);
        if (page.To is DateOnly to) query = query.Where(x => x.b.Date <= to);

        // The total counts every match before Skip/Take, so it covers all pages.
        var total = await query.CountAsync(ct);

        // If Apply returns null, the list falls back to newest date first. Creation time and
        // number then break ties, so rows with equal sort keys keep a fixed order from page to
        // page.
        var rows = await (SortMap.For(query)
            .Add("date", x => x.b.Date).Add("number", x => x.b.Number)
            .Add("product", x => x.Product).Add("qty", x => x.b.QtyBase)
            .Add("value", x => x.b.OutputValue)
            .Add("status", x => x.b.Status)
            .Apply(query, page.Sort)?.ThenByDescending(x => x.b.Date)
            ?? query.OrderByDescending(x => x.b.Date))
            .ThenByDescending(x => x.b.CreatedAtUtc).ThenByDescending(x => x.b.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        var variantNames = await VariantLineNames.LoadAsync(_db,
            rows.Select(r => r.b.VariantId), ct);
        // Only the distinct base units of this page are looked up, keyed by id for the lookup
        // below.
        var unitIds = rows.Select(r => r.BaseUnitId).Distinct().ToList();
        var units = await _db.Units.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.BusinessId == _db.CurrentBusinessId && unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);
        var ids = rows.Select(r => r.b.Id).ToList();
        // Batches with no lines get no group here, and the TryGetValue below turns that into a
        // count of 0. Output counts work the same way.
        var counts = await _db.ProductionBatchLines.AsNoTracking()
            .Where(l => ids.Contains(l.ProductionBatchId))
            .GroupBy(l => l.ProductionBatchId)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.N, ct);
        var outCounts = await _db.ProductionBatchOutputs.AsNoTracking()
            .Where(o => ids.Contains(o.ProductionBatchId))
            .GroupBy(o => o.ProductionBatchId)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.N, ct);

        return new PagedResult<ProductionListItem>(
            rows.Select(r => new ProductionListItem(
                r.b.Id, r.b.Number, r.b.Date,
                r.b.WarehouseId, r.Warehouse,
                r.b.ProductId, r.Product,
                r.b.VariantId is Guid v ? variantNames.GetValueOrDefault(v) : null,
                units[r.BaseUnitId],
                r.b.QtyBase,
                r.b.IngredientCost, r.b.OtherCost, r.b.OutputValue, r.b.UnitCost,
                r.b.Status,
                counts.TryGetValue(r.b.Id, out var n) ? n : 0,
                r.b.CreatedAtUtc,
                outCounts.TryGetValue(r.b.Id, out var on) ? on : 0)).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }
}
