/*
 * Builds a per-category sales performance report for a date range, limited to one branch when
 * `_branch` is set. Sale lines, posted returns (negated) and returns cancelled within the period
 * (added back) are each summed per product in the database. Those sums are then netted per product
 * in memory. Products are mapped to categories, and each category row combines net quantity,
 * revenue, cost and profit with a distinct invoice count and current stock value.
 * `ScopeBranchAsync` runs before any query, and every query below reads `_branch`.
 */
using BusinessPlatform.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<CategoryPerformanceReport> CategoryPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Must complete before the queries run, since each query filters on `_branch`; a null
        // `_branch` leaves all queries unfiltered across branches.
        await ScopeBranchAsync(ct);

        // ─ Sales leg: lines from sale invoices (all but voided; consignment lines excluded) ─
        var saleLines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesInvoices.Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
            .Where(l => l.SalesInvoice.Date >= from && l.SalesInvoice.Date <= to
                        && l.SalesInvoice.Status != DocumentStatus.Cancelled
                        && l.ConsignmentLotId == null)
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty       = g.Sum(x => x.QtyBase),
                Revenue   = g.Sum(x => x.LineTotal),
                Cogs      = g.Sum(x => x.CogsAmount),
            }).ToListAsync(ct);

        // ─ Returns leg: credit/cash/exchange returns from sales (drafts never posted) ─
        var returnLines = await _db.SalesReturnLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesReturns.Any(r => r.Id == x.SalesReturnId && r.BranchId == _branch))
            .Where(l => l.SalesReturn.Date >= from && l.SalesReturn.Date <= to && l.SalesReturn.Status != DocumentStatus.Draft)
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty       = -g.Sum(x => x.QtyBase),
                Revenue   = -g.Sum(x => x.LineTotal),
                Cogs      = -g.Sum(x => x.CogsAmount),
            }).ToListAsync(ct);

        // ─ Cancelled returns (cancelled in period): add back what their return took off ─
        returnLines.AddRange(await _db.SalesReturnLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesReturns.Any(r => r.Id == x.SalesReturnId && r.BranchId == _branch))
            .Where(l => ReturnEvents.CancelledIn(_db, from, to).Any(c => c.ReturnId == l.SalesReturnId))
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Qty       = g.Sum(x => x.QtyBase),
                Revenue   = g.Sum(x => x.LineTotal),
                Cogs      = g.Sum(x => x.CogsAmount),
            }).ToListAsync(ct));

        // Merge sales + returns into net by-product
        var netByProduct = saleLines.Concat(returnLines)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => new { Qty = g.Sum(x => x.Qty), Revenue = g.Sum(x => x.Revenue), Cogs = g.Sum(x => x.Cogs) });

        // Invoices touching each product (a sale bills every category it has a product in).
        var invoiceProducts = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesInvoices.Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
            .Where(l => l.SalesInvoice.Date >= from && l.SalesInvoice.Date <= to
                        && l.SalesInvoice.Status != DocumentStatus.Cancelled
                        && l.ConsignmentLotId == null)
            .GroupBy(l => new { l.ProductId, l.SalesInvoiceId })
            .Select(g => new { g.Key.ProductId, g.Key.SalesInvoiceId })
            .ToListAsync(ct);

        // Only products with sales or return activity in the period appear in the report. A
        // product id with no matching `Products` row gets no category and is skipped when grouping
        // below.
        var productIds = netByProduct.Keys.ToList();
        // The empty guard skips the database round trip and yields an empty map when there is
        // nothing to look up.
        var catByProduct = productIds.Count == 0 ? new Dictionary<Guid, Guid>() : await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);
        var catIds = catByProduct.Values.Distinct().ToList();
        // A category id with no matching `Categories` row shows as "—" in its row.
        var catNames = catIds.Count == 0 ? new Dictionary<Guid, string>() : await _db.Categories.AsNoTracking()
            .Where(c => catIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Stock on hand by product (the time-independent snapshot), summed for the branch.
        var rawStock = await _db.StockBalances.AsNoTracking()
            .Where(x => _branch == null || _db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch))
            .Where(s => s.QtyBase != 0)
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, Value = g.Sum(x => x.QtyBase * x.MovingAvgCost) })
            .ToListAsync(ct);
        // Each entry is a value, quantity times moving average cost, not a quantity. Zero balances
        // were filtered out, while negative balances stay in and lower the sum. The snapshot
        // ignores `from` and `to`.
        var stockMap = rawStock.ToDictionary(x => x.ProductId, x => x.Value);
        // Includes stock of products that had no activity in the period, so category stock shares
        // need not add up to 100.
        var totalStock = stockMap.Values.Sum();

        var productsByCat = new Dictionary<Guid, List<Guid>>();
        foreach (var productId in productIds)
        {
            // Products are bucketed by category, creating each list on the first product seen for
            // that category.
            if (catByProduct.TryGetValue(productId, out var c))
            {
                if (!productsByCat.TryGetValue(c, out var list)) productsByCat[c] = list = new List<Guid>();
                list.Add(productId);
            }
        }

        // A set per category makes an invoice count once even when it has several products in that
        // category. An invoice with product A in category X and product B in category Y adds one
        // invoice to both X and Y.
        var billsByCat = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var inv in invoiceProducts)
        {
            if (catByProduct.TryGetValue(inv.ProductId, out var c))
            {
                if (!billsByCat.TryGetValue(c, out var per)) billsByCat[c] = per = new HashSet<Guid>();
                per.Add(inv.SalesInvoiceId);
            }
        }

        // Net revenue over all products with activity, used as the denominator for each category's
        // revenue share.
        var totalRevenue = netByProduct.Values.Sum(x => x.Revenue);
        var ordered = productsByCat.Select(kv =>
        {
            var catId   = kv.Key;
            // Indexing `netByProduct` directly cannot miss, because `productIds` came from its
            // keys.
            var sold    = kv.Value.Sum(p => netByProduct[p].Qty);
            var revenue = kv.Value.Sum(p => netByProduct[p].Revenue);
            var cogs    = kv.Value.Sum(p => netByProduct[p].Cogs);
            // Invoice counts come only from sale lines, so returns never lower them, and a
            // category with only returns gets 0.
            var billTotal = billsByCat.TryGetValue(catId, out var b) ? b.Count : 0;
            // Products without stock on hand add 0 to the category's stock value.
            var stockQty  = kv.Value.Sum(p => stockMap.TryGetValue(p, out var s) ? s : 0m);
            // Worked example: revenue 200 and cost 150 give profit 50 and margin 25%. Against a
            // total revenue of 1000, that is a 20% share. Zero or negative revenue, or zero total
            // revenue or stock, yields a 0 percentage instead of dividing.
            return new CategoryPerformanceRow(
                catId,
                catNames.TryGetValue(catId, out var n) ? n : "—",
                sold,
                revenue,
                cogs,
                revenue - cogs,
                revenue > 0 ? (revenue - cogs) / revenue * 100m : 0m,
                totalRevenue > 0 ? revenue / totalRevenue * 100m : 0m,
                billTotal,
                kv.Value.Count,
                stockQty,
                totalStock > 0 ? stockQty / totalStock * 100m : 0m);
        }).OrderByDescending(r => r.Revenue).ToList();

        // Report totals are summed from the rows, while the stock figure is the branch-wide total.
        return new CategoryPerformanceReport(
            from, to, ordered,
            ordered.Sum(r => r.QtySold), ordered.Sum(r => r.Revenue), ordered.Sum(r => r.Cogs), ordered.Sum(r => r.Profit), totalStock);
    }
}
