/*
 * Builds a stock-by-location report by summing base-unit balances per product, variant and
 * warehouse, dropping near-zero totals, then adding warehouse names, default flags and branch
 * names before sorting. ScopeBranchAsync runs before the balance query is built.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<IReadOnlyList<StockLocationRow>> StockLocationsAsync(Guid? productId, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var q = BalancesInScope(null);
        if (productId is not null) q = q.Where(s => s.ProductId == productId);

        // Totals within ±0.0005 count as zero, so a warehouse where 5 received and 5 issued cancel
        // out is omitted, while negative totals are kept.
        var rows = await q.GroupBy(s => new { s.ProductId, s.VariantId, s.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, g.Key.WarehouseId, Qty = g.Sum(x => x.QtyBase) })
            .Where(x => x.Qty > 0.0005m || x.Qty < -0.0005m)
            .ToListAsync(ct);
        if (rows.Count == 0) return Array.Empty<StockLocationRow>();

        var warehouseIds = rows.Select(r => r.WarehouseId).Distinct().ToList();
        // The SoftDelete filter is lifted because every grouped warehouse id must be found here,
        // since the stores indexer in the final projection throws on a missing key.
        var stores = await _db.Warehouses.IgnoreQueryFilters(new[] { "SoftDelete" }).AsNoTracking()
            .Where(w => warehouseIds.Contains(w.Id))
            .Select(w => new { w.Id, w.Name, w.BranchId, w.IsDefault })
            .ToDictionaryAsync(w => w.Id, ct);

        var branchIds = stores.Values.Where(w => w.BranchId != null).Select(w => w.BranchId!.Value).Distinct().ToList();
        // Branch names are loaded only when more than one branch exists, so with a single branch
        // every row's branch name is null.
        var branches = await _db.Branches.AsNoTracking().CountAsync(ct) > 1
            ? await _db.Branches.AsNoTracking().Where(b => branchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, ct)
            : new Dictionary<Guid, string>();

        // Rows are ordered by product, then variant, then default warehouse first (false sorts
        // before true), then warehouse name.
        return rows.Select(r =>
        {
            var w = stores[r.WarehouseId];
            return new StockLocationRow(r.ProductId, r.VariantId, r.WarehouseId, w.Name,
                w.BranchId is { } b ? branches.GetValueOrDefault(b) : null, w.IsDefault, r.Qty);
        }).OrderBy(r => r.ProductId).ThenBy(r => r.VariantId).ThenBy(r => !r.IsDefault).ThenBy(r => r.Warehouse).ToList();
    }
}
