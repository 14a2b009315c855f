using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Listing of shortfall lines and the manager's "seen it" review action
/// ("Shortfall report"). Store-scoped through the line's own (denormalized) <c>WarehouseId</c> —
/// no header join for the scope test, while the invoice Number is still joined in for display. Each row
/// carries its <b>still-short</b> portion: the part of the store's current deficit attributable to
/// that very line. Ordering is newest-first: a shortfall line's <c>OccurredOn</c> is the sale's
/// business date, so order by <c>(OccurredOn desc, CreatedAtUtc desc, Id desc)</c> to land
/// explicitly on newest-first rather than leaning on <c>Id</c> being a v7 Guid.</summary>
public sealed class StockShortfallService(
    AppDbContext db,
    ICurrentUser currentUser,
    IBranchAccess branchAccess) : IStockShortfallService
{
    public async Task<PagedResult<StockShortfallDto>> ListAsync(
        bool open, Guid? warehouseId, PageRequest page, CancellationToken ct)
    {
        var access = await branchAccess.GetAsync(ct);
        var stores = WarehouseRules.Scope(db, access.FilterBranchId, warehouseId);

        IQueryable<StockShortfall> query = db.StockShortfalls.AsNoTracking();
        IQueryable<SalesInvoice> invoices = db.SalesInvoices.AsNoTracking();

        var joined = from s in query
                     join inv in invoices on s.SalesInvoiceId equals inv.Id
                     select new { Shortfall = s, Invoice = inv };

        // "Open shortfalls" = not reviewed AND parent sale not voided.
        if (open) joined = joined.Where(x => x.Shortfall.ReviewedAtUtc == null
                                          && x.Invoice.Status != DocumentStatus.Cancelled);
        // A null stores means no store restriction for this caller and request.
        if (stores is not null) joined = joined.Where(x => stores.Contains(x.Shortfall.WarehouseId));

        // Each search pattern adds its own filter, so all terms must match. A term can match the
        // invoice number or the product name.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                joined = joined.Where(x =>
                    EF.Functions.ILike(x.Invoice.Number, pat, "\\")
                    || db.Products.Any(p => p.Id == x.Shortfall.ProductId
                        && EF.Functions.ILike(p.Name, pat, "\\")));

        // The count runs before paging. An empty result returns early and skips every lookup
        // below.
        var total = await joined.CountAsync(ct);
        if (total == 0) return new(Array.Empty<StockShortfallDto>(), 0, page.NormalizedPage, page.NormalizedSize);

        // Id is the last tiebreaker, so page order stays stable when date and creation time are
        // equal.
        var rows = await joined
            .OrderByDescending(x => x.Shortfall.OccurredOn)
            .ThenByDescending(x => x.Shortfall.CreatedAtUtc)
            .ThenByDescending(x => x.Shortfall.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        // "Still short" is computed from CURRENT stock_balances: the deficit of each (product,
        // variant, store) is handed out to the non-voided shortfall lines of that key
        // newest-first, each capped at what the line asked for.

        // Restrict by product and store first (IN-lists), then group by (product, variant, store).
        var productIds = rows.Select(r => r.Shortfall.ProductId).Distinct().ToList();
        var warehouseIds = rows.Select(r => r.Shortfall.WarehouseId).Distinct().ToList();

        // One batch of lookups for the whole page (no per-row round trips): product names and
        // base units, unit symbols, store names and, for variant lines, the variant names.
        var products = await db.Products
            .IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.BusinessId == db.CurrentBusinessId && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BaseUnitId })
            .ToDictionaryAsync(p => p.Id, ct);

        // Product base-unit symbols in one batch.
        var unitSymbols = await UnitSymbolLookup.LoadAsync(db,
            products.Values.Select(p => p.BaseUnitId).Distinct().ToList(), ct);

        // Same rule as products: filters are bypassed and the business is checked explicitly.
        var warehouses = await db.Warehouses
            .IgnoreQueryFilters().AsNoTracking()
            .Where(w => w.BusinessId == db.CurrentBusinessId && warehouseIds.Contains(w.Id))
            .Select(w => new { w.Id, w.Name })
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);

        var variantNames = await VariantLineNames.LoadAsync(db,
            rows.Select(r => r.Shortfall.VariantId), ct);

        // Balances are summed per (product, variant, store), because the deficit is judged against
        // the key's total stock. The IN-lists only narrow the scan, and grouping keeps keys
        // separate.
        var balances = await db.StockBalances.AsNoTracking()
            .Where(b => productIds.Contains(b.ProductId) && warehouseIds.Contains(b.WarehouseId))
            .GroupBy(b => new { b.ProductId, b.VariantId, b.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, g.Key.WarehouseId, SumQty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);
        var balanceByKey = balances.ToDictionary(b => (b.ProductId, b.VariantId, b.WarehouseId), b => b.SumQty);

        // The allocation covers every non-voided line of each key, reviewed or not and on any
        // page. A line's figure must not change with the page or filter it is seen through.
        var allShortfalls = await db.StockShortfalls.AsNoTracking()
            .Join(db.SalesInvoices.AsNoTracking(), s => s.SalesInvoiceId, inv => inv.Id, (s, inv) => new { s, inv })
            .Where(x => x.inv.Status != DocumentStatus.Cancelled
                     && productIds.Contains(x.s.ProductId) && warehouseIds.Contains(x.s.WarehouseId))
            .Select(x => new
            {
                x.s.Id, x.s.ProductId, x.s.VariantId, x.s.WarehouseId, x.s.QtyBase,
                x.s.OccurredOn, x.s.CreatedAtUtc
            })
            .ToListAsync(ct);
        // Still-short allocation. Per key, the deficit is -balance, floored at zero. It goes to
        // lines newest-first, each capped at its own QtyBase, until it runs out. Example: balance
        // -7, lines of 5 (newest) and 4 (older) get 5 and 2. A line left out of the map shows 0.
        var still = new Dictionary<Guid, decimal>();
        foreach (var g in allShortfalls.GroupBy(x => (x.ProductId, x.VariantId, x.WarehouseId)))
        {
            // A key with no balance rows leaves balance at 0m, so nothing is still short for it.
            balanceByKey.TryGetValue(g.Key, out var balance);
            var fillable = Math.Max(0m, -balance);
            foreach (var x in g.OrderByDescending(x => x.OccurredOn)
                                .ThenByDescending(x => x.CreatedAtUtc)
                                .ThenByDescending(x => x.Id))
            {
                // Lines older than the point where the deficit is used up get no entry and read as
                // 0.
                if (fillable <= 0m) break;
                var take = Math.Min(x.QtyBase, fillable);
                still[x.Id] = take;
                fillable -= take;
            }
        }

        var items = rows.Select(r =>
        {
            var s = r.Shortfall;
            products.TryGetValue(s.ProductId, out var product);
            // Missing lookups fall back to empty names instead of failing the row.
            var productName = product?.Name ?? "";
            var unitSymbol = product != null ? unitSymbols.GetValueOrDefault(product.BaseUnitId, "") : "";
            var warehouseName = warehouses.GetValueOrDefault(s.WarehouseId, "");
            // Only variant lines look up a variant name; others keep it null.
            var variantName = s.VariantId is { } vk ? variantNames.GetValueOrDefault(vk) : null;
            return new StockShortfallDto(
                s.Id,
                s.SalesInvoiceId,
                r.Invoice.Number,
                s.OccurredOn,
                s.ProductId,
                productName,
                s.VariantId,
                variantName,
                s.WarehouseId,
                warehouseName,
                s.QtyBase,
                unitSymbol,
                s.UnitCost,
                s.Source,
                still.GetValueOrDefault(s.Id),
                s.ReviewedAtUtc);
        }).ToList();

        return new(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result> ReviewAsync(Guid id, CancellationToken ct)
    {
        var access = await branchAccess.GetAsync(ct);
        var stores = WarehouseRules.Scope(db, access.FilterBranchId, null);
        IQueryable<StockShortfall> query = db.StockShortfalls;
        // A null stores means no store restriction for this caller.
        if (stores is not null) query = query.Where(s => stores.Contains(s.WarehouseId));

        // This query is tracked on purpose, so the change below can be saved.
        var shortfall = await query.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (shortfall is null) return Result.Failure(Error.NotFound("Stock shortfall not found."));

        // Idempotent — the first review wins; repeated calls don't overwrite it.
        if (shortfall.ReviewedAtUtc is null)
        {
            shortfall.ReviewedAtUtc = DateTimeOffset.UtcNow;
            // An empty user id is stored as null rather than as a made-up reviewer.
            shortfall.ReviewedByUserId = currentUser.UserId == Guid.Empty ? null : currentUser.UserId;
            // Saving happens only when something changed. A repeat call does no write and still
            // succeeds.
            await db.SaveChangesAsync(ct);
        }

        return Result.Success();
    }
}
