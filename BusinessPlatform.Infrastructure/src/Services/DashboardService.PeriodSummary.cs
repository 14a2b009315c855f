/*
 * Builds the dashboard summary for one branch by running a series of read-only queries, each
 * passed to Q or QSafe with the cancellation token; QSafe also gets a fallback value and a widget
 * label. GetAsync takes an inclusive period pFrom..pTo that drives most widgets, while the cash
 * chart always spans the 30 days ending at pTo. Each query is awaited before the next one starts,
 * and all results are gathered into a single DashboardSummary at the end. The stock widgets do not
 * use the period at all.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Interfaces;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Finance;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    // pFrom..pTo = selected period (sales/COGS/gross/net/expense/pending/returns + P&L).
    // chartFrom..pTo = fixed last-30-days cash chart (selector-independent).
    public async Task<DashboardSummary> GetAsync(DateOnly pFrom, DateOnly pTo, CancellationToken ct = default)
    {
        // AddDays(-29) is used rather than -30 because both ends are inclusive: with pTo on day 30
        // of a month, chartFrom is day 1, which gives exactly 30 days.
        var chartFrom = pTo.AddDays(-29);
        // Each independent aggregate is fault-isolated via QSafe so an error in ONE widget
        // yields graceful defaults instead of failing the entire dashboard.
        var pendingPurchaseOrderCount = await QSafe((db, c) => db.PurchaseOrders.AsNoTracking()
            .CountAsync(x => x.BranchId == _branch && x.InvoiceDate >= pFrom && x.InvoiceDate <= pTo
                && (x.Status == PurchaseOrderStatus.Draft || x.Status == PurchaseOrderStatus.Posted), ct),
            0, "pendingPurchaseOrderCount", ct);

        // Sums QtyBase per product and variant pair. When _branch is null every warehouse counts;
        // otherwise only warehouses of that branch count. Rows with no variant are kept, variant
        // rows need an active variant, and the product must be active in both cases.
        var stockValue = await QSafe((db, c) => db.StockBalances.AsNoTracking()
            .Where(x => (_branch == null || db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch))
                && db.Products.Any(p => p.Id == x.ProductId && p.IsActive)
                && (x.VariantId == null || db.ProductVariants.Any(v => v.Id == x.VariantId && v.IsActive)))
            .GroupBy(x => new { x.ProductId, x.VariantId })
            .Select(g => new ProductQty(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.QtyBase)))
            .ToListAsync(c), new List<ProductQty>(), "stockValue", ct);

        // Unlike the QSafe calls, this query and the variant query go through Q, with no fallback
        // value or label.
        var lowStockProducts = await Q(async (db, c) =>
        {
            // Stock sums only balances that have no variant, and the nullable cast lets a product
            // with no balances come out as 0. Sorting by Stock minus ReorderPoint puts the
            // tightest margin first, so stock 3 with reorder point 10 (-7) ranks before stock 12
            // with reorder point 10 (2). Up to 8 rows are returned even if all of them are above
            // their reorder point.
            var rows = await db.Products.AsNoTracking()
                .Where(x => x.BranchId == _branch && x.IsActive)
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    x.ReorderPoint,
                    Stock = db.StockBalances
                        .Where(s => s.ProductId == x.Id && s.VariantId == null && s.BranchId == _branch)
                        .Sum(s => (decimal?)s.QtyBase) ?? 0m,
                    x.IsService
                })
                .Where(x => !x.IsService)
                .OrderBy(x => x.Stock - x.ReorderPoint)
                .Take(8)
                .ToListAsync(c);

            return rows.Select(r => new ProductReorder
            {
                ProductId = r.Id,
                Name = r.Name,
                StockBase = r.Stock,
                ReorderPoint = r.ReorderPoint
            }).ToList();
        }, ct);

        var lowStockVariants = await Q(async (db, c) =>
        {
            // Uses the same ranking as products but keeps 5 rows. The variant list itself has no
            // branch filter; only the summed balances are limited to _branch, so variants with no
            // stock there show 0.
            var rows = await db.ProductVariants.AsNoTracking()
                .Where(x => x.IsActive && x.Product!.IsActive)
                .Select(x => new
                {
                    x.Id,
                    x.Sku,
                    x.ReorderPoint,
                    Stock = db.StockBalances
                        .Where(s => s.VariantId == x.Id && s.BranchId == _branch)
                        .Sum(s => (decimal?)s.QtyBase) ?? 0m,
                    ProductName = x.Product!.Name,
                    IsService = x.Product.IsService
                })
                .Where(x => !x.IsService)
                .OrderBy(x => x.Stock - x.ReorderPoint)
                .Take(5)
                .ToListAsync(c);

            return rows.Select(r => new VariantReorder
            {
                VariantId = r.Id,
                ProductName = r.ProductName,
                Sku = r.Sku,
                StockBase = r.Stock,
                ReorderPoint = r.ReorderPoint
            }).ToList();
        }, ct);

        var cashFlowDaily = await QSafe((db, c) => CashLedgerFlowAsync(chartFrom, pTo, ct), new List<CashDay>(), "cashFlowDaily", ct);
        // The same helper feeds both expense widgets and differs only in the boolean flag. Each
        // call gets its own fallback and label.
        var expenseByCategory = await QSafe((db, c) => ExpenseByNatureAsync(pFrom, pTo, true, ct), new List<ExpenseSlice>(), "expenseByCategory", ct);

        var expenseByNature = await QSafe((db, c) => ExpenseByNatureAsync(pFrom, pTo, false, ct), new List<ExpenseSlice>(), "expenseByNature", ct);

        var topProducts = await QSafe(async (db, c) =>
        {
            // Finds the top 5 products by summed GrandTotal in the period.
            var grp = await db.DailySales.AsNoTracking()
                .Where(x => x.BranchId == _branch && x.SaleDate >= pFrom && x.SaleDate <= pTo)
                .GroupBy(x => x.ProductId).Select(g => new { g.Key, Sales = g.Sum(x => x.GrandTotal) })
                .OrderByDescending(x => x.Sales).Take(5).ToListAsync(ct);
            // Name and AvgUnitCost are looked up only for the product keys found above.
            var names = await db.Products.AsNoTracking()
                .Where(x => grp.Select(g => g.Key).Contains(x.Id))
                .Select(x => new { x.Id, x.Name, x.AvgUnitCost }).ToDictionaryAsync(x => x.Id, ct);
            // QtyBase summed in code: Product.AvgUnitCost (base-unit cost) requires a client
            // (translator) switch, so SQL-group only the qty, then combine in memory.
            var base5 = grp.Select(g => g.Key).ToList();
            var qty = await db.DailySales.AsNoTracking()
                .Where(x => x.BranchId == _branch && x.SaleDate >= pFrom && x.SaleDate <= pTo && base5.Contains(x.ProductId))
                .GroupBy(x => x.ProductId)
                .Select(g => new { g.Key, Qty = g.Sum(x => x.QtyBase) }).ToListAsync(ct);
            // Products missing from this lookup get quantity 0 below.
            var qtyBy = qty.ToDictionary(x => x.Key, x => x.Qty);
            return grp.Select(g =>
            {
                // A product with no lookup row is shown as "-" with cost 0, so its COGS is 0. COGS
                // is base quantity times average unit cost; for example, 12 units at 2.5 gives 30.
                var name = names.TryGetValue(g.Key, out var n) ? n.Name : "-";
                var qtyBase = qtyBy.TryGetValue(g.Key, out var u) ? u : 0m;
                var cost = names.TryGetValue(g.Key, out var n2) ? n2.AvgUnitCost : 0m;
                var cogs = qtyBase * cost;
                return new ProdAgg(g.Key, name, g.Sales, cogs);
            }).ToList();
        }, new List<ProdAgg>(), "topProducts", ct);

        var trendSales = await QSafe(async (db, c) =>
        {
            // Groups by calendar year and month and orders chronologically, so a period that
            // crosses a year end keeps its months in order.
            var per = await db.DailySales.AsNoTracking()
                .Where(x => x.BranchId == _branch && x.SaleDate >= pFrom && x.SaleDate <= pTo)
                .GroupBy(x => new { x.SaleDate.Year, x.SaleDate.Month })
                .Select(g => new { g.Key.Year, g.Key.Month, Sales = g.Sum(x => x.GrandTotal) })
                .OrderBy(x => x.Year).ThenBy(x => x.Month).ToListAsync(ct);
            // The month is zero-padded, so month 3 becomes "03" and the labels sort as text in the
            // same order.
            return per.Select(m => new MonthAmount { Month = $"{m.Year}-{m.Month:00}", Amount = m.Sales }).ToList();
        }, new List<MonthAmount>(), "trendSales", ct);

        // PendingPurchaseOrderCount counts the purchase orders for _branch in Draft or Posted
        // status whose invoice date falls within the period.
        return new DashboardSummary
        {
            PendingPurchaseOrderCount = pendingPurchaseOrderCount,
            StockValue = stockValue,
            LowStockProducts = lowStockProducts,
            LowStockVariants = lowStockVariants,
            CashFlowDaily = cashFlowDaily,
            ExpenseByCategory = expenseByCategory,
            ExpenseByNature = expenseByNature,
            TopProducts = topProducts,
            TrendSales = trendSales
        };
    }
}
