/*
 * Builds a performance report for a date range with one row per product and variant. Each row
 * combines net sales, purchases made in the window and current stock. Sales lines, returns and
 * cancelled returns are each summed in the database, then merged in memory so their signed totals
 * net out per key. Purchases and stock balances are summed separately, and the union of all three
 * key sets decides which rows exist. Names are fetched only for those keys, rows are sorted by the
 * chosen criterion, and sales totals are taken from the sorted rows while purchase and stock
 * totals come from the raw sums.
 */
using BusinessPlatform.Domain.Enums;
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ProductPerformanceReport> ProductPerformanceAsync(
        DateOnly from, DateOnly to, ProductPerformanceSort sortBy, CancellationToken ct = default)
    {
        // Awaited before any query reads _branch; whenever _branch is null, every query below
        // keeps data from all branches.
        await ScopeBranchAsync(ct);

        // Revenue + cost (COGS) per product/variant — cancelled invoices and consignment lines excluded.
        var sold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesInvoices.Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
            .Where(l => l.SalesInvoice.Date >= from && l.SalesInvoice.Date <= to
                        && (int)l.SalesInvoice.Status != (int)DocumentStatus.Cancelled && l.ConsignmentLotId == null)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = g.Sum(x => x.QtyBase),
                Revenue = g.Sum(x => x.LineTotal),
                Cogs = g.Sum(x => x.CogsAmount)
            })
            .ToListAsync(ct);

        // Sales returns reduce the sold quantity and revenue / cost.
        var returned = await _db.SalesReturnLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesReturns.Any(r => r.Id == x.SalesReturnId && r.BranchId == _branch))
            .Where(l => l.SalesReturn.Date >= from && l.SalesReturn.Date <= to)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = -g.Sum(x => x.QtyBase),
                Revenue = -g.Sum(x => x.LineTotal),
                Cogs = -g.Sum(x => x.CogsAmount)
            })
            .ToListAsync(ct);

        // Returns cancelled within the window add their quantity, revenue and cost back.
        returned.AddRange(await _db.SalesReturnLines.AsNoTracking()
            .Where(x => _branch == null || _db.SalesReturns.Any(r => r.Id == x.SalesReturnId && r.BranchId == _branch))
            .Where(l => ReturnEvents.CancelledIn(_db, from, to).Any(c => c.ReturnId == l.SalesReturnId))
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = g.Sum(x => x.QtyBase),
                Revenue = g.Sum(x => x.LineTotal),
                Cogs = g.Sum(x => x.CogsAmount)
            })
            .ToListAsync(ct));

        // Return rows carry negated sums and cancelled-return rows positive ones, so for a key
        // with 10 sold, a return of 3 (-3) and that return cancelled in the window (+3), Qty nets
        // to 10. Grouping again is needed because sold and both return queries can each contribute
        // a row for the same key.
        var sales = sold.Concat(returned)
            .GroupBy(x => new { x.ProductId, x.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = g.Sum(x => x.Qty),
                Revenue = g.Sum(x => x.Revenue),
                Cogs = g.Sum(x => x.Cogs)
            })
            .ToList();

        // Cost of goods PURCHASED in the window (cancelled purchases excluded).
        var bought = await _db.PurchaseLines.AsNoTracking()
            .Where(x => _branch == null || _db.Purchases.Any(p => p.Id == x.PurchaseId && p.BranchId == _branch))
            .Where(l => l.Purchase.Date >= from && l.Purchase.Date <= to
                        && (int)l.Purchase.Status != (int)DocumentStatus.Cancelled)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = g.Sum(x => x.QtyBase),
                Value = g.Sum(x => x.LineTotal)
            })
            .ToListAsync(ct);

        // Inventory ON HAND at the current moment: Σ QtyBase across all warehouses, Σ QtyBase × MovingAvgCost.
        var stock = await _db.StockBalances.AsNoTracking()
            .Where(x => _branch == null || _db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch))
            .Where(s => s.QtyBase != 0)
            .GroupBy(s => new { s.ProductId, s.VariantId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                Qty = g.Sum(x => x.QtyBase),
                Value = g.Sum(x => x.QtyBase * x.MovingAvgCost)
            })
            .ToListAsync(ct);

        // Each source list was already grouped by this same key, so no key repeats and
        // ToDictionary cannot hit a duplicate.
        var soldBy = sales.ToDictionary(x => (x.ProductId, x.VariantId));
        var boughtBy = bought.ToDictionary(x => (x.ProductId, x.VariantId));
        var stockBy = stock.ToDictionary(x => (x.ProductId, x.VariantId));

        // A key appears if it has net sales, purchases or nonzero stock, and Union drops keys
        // found in more than one source.
        var keys = soldBy.Keys.Union(boughtBy.Keys).Union(stockBy.Keys).ToList();
        // With no keys every total is zero, and the product and variant lookups are skipped.
        if (keys.Count == 0)
            return new ProductPerformanceReport(from, to, Array.Empty<ProductPerformanceRow>(), 0, 0, 0, 0, 0, 0, sortBy);

        var productIds = keys.Select(k => k.ProductId).Distinct().ToList();
        // A null VariantId marks a product-level row and is left out of the variant lookup.
        var variantIds = keys.Where(k => k.VariantId != null).Select(k => k.VariantId!.Value).Distinct().ToList();

        // A product id missing here leaves a default tuple in the row builder, so Name and Sku
        // fall back to empty strings.
        var names = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku })
            .ToDictionaryAsync(p => p.Id, p => (p.Name, p.Sku), ct);

        // Avoids a database round trip when no key has a variant.
        var variants = variantIds.Count == 0
            ? new Dictionary<Guid, (string? VariantName, string? VariantSku)>()
            : await _db.ProductVariants.AsNoTracking()
                .Where(v => variantIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VariantName, v.Sku })
                .ToDictionaryAsync(v => v.Id, v => (v.VariantName, v.Sku), ct);

        // These grand totals are the denominators for the purchase and stock share percentages in
        // each row.
        var totalPurchase = bought.Sum(x => x.Value);
        var totalStock = stock.Sum(x => x.Value);

        // Deferred: each row is built once, when ordered is materialised at the ToList below.
        var rows = keys.Select(k =>
        {
            // A key absent from a source leaves that local null, and the row then uses zero for
            // those figures.
            soldBy.TryGetValue((k.ProductId, k.VariantId), out var s);
            boughtBy.TryGetValue((k.ProductId, k.VariantId), out var b);
            stockBy.TryGetValue((k.ProductId, k.VariantId), out var st);
            names.TryGetValue(k.ProductId, out var prod);
            var revenue = s?.Revenue ?? 0m;
            var cogs = s?.Cogs ?? 0m;
            var variantName = k.VariantId is { } vid && variants.TryGetValue(vid, out var vv) ? vv.VariantName : null;
            // Margin is rounded to two places and is zero when revenue is zero or negative. For
            // example, revenue 200 and cogs 150 give (200 - 150) / 200 * 100 = 25.00. A purchase
            // value of 30 out of a total of 120 gives a share of 25.
            return new ProductPerformanceRow(k.ProductId, prod.Name ?? "", prod.Sku ?? "", s?.Qty ?? 0m, revenue, cogs,
                revenue - cogs, revenue > 0 ? Math.Round((revenue - cogs) / revenue * 100m, 2) : 0m, k.VariantId, variantName,
                b?.Qty ?? 0m, b?.Value ?? 0m, totalPurchase > 0 ? (b?.Value ?? 0m) / totalPurchase * 100m : 0m,
                st?.Qty ?? 0m, st?.Value ?? 0m, totalStock > 0 ? (st?.Value ?? 0m) / totalStock * 100m : 0m);
        });

        // Sort per the requested criterion (all descending — top performers first).
        IOrderedEnumerable<ProductPerformanceRow> ordered = sortBy switch
        {
            ProductPerformanceSort.QtySold          => rows.OrderByDescending(r => r.QtySold).ThenByDescending(r => r.Revenue),
            ProductPerformanceSort.Profit           => rows.OrderByDescending(r => r.Profit).ThenByDescending(r => r.Revenue),
            ProductPerformanceSort.MarginPct        => rows.OrderByDescending(r => r.MarginPct).ThenByDescending(r => r.Revenue),
            ProductPerformanceSort.PurchaseValue    => rows.OrderByDescending(r => r.PurchaseValue).ThenByDescending(r => r.Revenue),
            ProductPerformanceSort.StockValue       => rows.OrderByDescending(r => r.StockValue).ThenByDescending(r => r.Revenue),
            _                                       => rows.OrderByDescending(r => r.Revenue).ThenByDescending(r => r.QtySold),
        };
        // Materialising here runs the deferred row projection once, so the sums below read
        // already-built rows.
        var list = ordered.ToList();
        // Quantity, revenue, cost and profit totals are net of returns; purchase and stock totals
        // reuse the denominators computed earlier.
        return new ProductPerformanceReport(from, to, list,
            list.Sum(r => r.QtySold), list.Sum(r => r.Revenue), list.Sum(r => r.Cogs), list.Sum(r => r.Profit),
            totalPurchase, totalStock, sortBy);
    }
}
