/*
 * Lists and fetches production batches. ListAsync filters, counts and pages batches newest first,
 * resolving warehouse and product names inside the paged query. It then runs separate lookups for
 * variant names, unit codes and per-batch consumption and output counts, and joins them in memory
 * by id. GetAsync loads one batch with its lines and maps it through Map with names from Names.
 */
using BusinessPlatform.Application.Common;

using BusinessPlatform.Application.Inventory;

using BusinessPlatform.Domain.Common;

using BusinessPlatform.Domain.Inventory;

using BusinessPlatform.Domain.Payments;

using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;



namespace BusinessPlatform.Infrastructure.Services;



public sealed partial class ProductionService : IProductionService

{

    public async Task<Result<PagedResult<ProductionListItem>>> ListAsync(Guid? warehouseId, ProductionStatus? status, DateOnly? from, DateOnly? to, string? search, int page, int pageSize, CancellationToken ct)
    {
        // Page is zero-based, so page 0 skips nothing.
        ArgumentOutOfRangeException.ThrowIfLessThan(page, 0);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        // Oversized requests are capped, e.g. 250 becomes 100, and the capped size is what the
        // result reports.
        pageSize = Math.Min(pageSize, 100);
        // The CreatedAtUtc tie-break gives batches sharing a date a fixed order, so pages don't
        // overlap.
        IQueryable<ProductionBatch> q = db.ProductionBatches.OrderByDescending(b => b.Date).ThenByDescending(b => b.CreatedAtUtc);
        if (warehouseId is not null) q = q.Where(b => b.WarehouseId == warehouseId);
        if (status is not null) q = q.Where(b => b.Status == status);
        if (from is not null) q = q.Where(b => b.Date >= from);
        if (to is not null) q = q.Where(b => b.Date <= to);
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(b => b.Number.Contains(search));
        // Total counts every filtered batch, not just this page.
        int total = await q.CountAsync(ct);
        // Page 2 with size 20 skips 40 rows; a missing warehouse or product shows as "—".
        var rows = await q.Skip(page * pageSize).Take(pageSize).Select(b => new
        {
            b,
            Warehouse = db.Warehouses.Where(w => w.Id == b.WarehouseId).Select(w => w.Name).FirstOrDefault() ?? "—",
            Product = db.Products.Where(p => p.Id == b.ProductId).Select(p => p.Name).FirstOrDefault() ?? "—",
            BaseUnitId = b.BaseUnitId,
        }).ToListAsync(ct);
        // Returning early skips four lookups; total can still be nonzero when the page is past the
        // end.
        if (rows.Count == 0) return Result<PagedResult<ProductionListItem>>.Ok(new PagedResult<ProductionListItem>(Array.Empty<ProductionListItem>(), page, pageSize, total));
        List<Guid> ids = rows.Select(r => r.b.Id).ToList();
        var variantIds = rows.Where(r => r.b.VariantId is not null).Select(r => r.b.VariantId!.Value).Distinct().ToList();
        // A variant without a name is shown by its Sku.
        var variantNames = await db.ProductVariants.Where(v => variantIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id, v => v.Name ?? v.Sku, ct);
        var unitIds = rows.Select(r => r.BaseUnitId).Distinct().ToList();
        var units = await db.MeasurementUnits.Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code, ct);
        // Batches with no consumption rows are absent here, so GetValueOrDefault yields 0 for
        // them.
        var counts = await db.ProductionConsumptions.Where(c => ids.Contains(c.BatchId)).GroupBy(c => c.BatchId).Select(g => new { g.Key, S = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.S, ct);
        var outCounts = await db.ProductionOutputs.Where(l => ids.Contains(l.BatchId)).GroupBy(l => l.BatchId).Select(g => new { g.Key, S = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.S, ct);
        // An unresolved variant gives null and an unresolved unit gives an empty code.
        var items = rows.Select(r => new ProductionListItem(
            r.b.Id, r.b.Number, r.b.Date, r.b.WarehouseId,
            r.Warehouse,
            r.b.ProductId,
            r.Product,
            r.b.VariantId is null ? null : variantNames.GetValueOrDefault(r.b.VariantId.Value),
            units.GetValueOrDefault(r.BaseUnitId, ""),
            r.b.QtyBase, r.b.IngredientCost, r.b.OtherCost, r.b.OutputValue, r.b.UnitCost, r.b.Status,
            counts.GetValueOrDefault(r.b.Id),
            r.b.CreatedAtUtc,
            outCounts.GetValueOrDefault(r.b.Id))).ToList();
        return Result<PagedResult<ProductionListItem>>.Ok(new PagedResult<ProductionListItem>(items, page, pageSize, total));
    }
    public async Task<Result<ProductionDto>> GetAsync(Guid id, CancellationToken ct)
    {
        ProductionBatch? b = await db.ProductionBatches.AsNoTracking().Include(x => x.Consumptions).Include(x => x.Outputs).FirstOrDefaultAsync(x => x.Id == id, ct);
        // A batch owned by another tenant gets the same not-found error as a missing one, and
        // names load only once a batch is found.
        return b is null || b.TenantId != tenant.TenantId ? Result<ProductionDto>.Fail(new Error("production.notfound", "Production batch not found.")) : Result<ProductionDto>.Ok(Map(b, await Names(ct)));
    }
}
