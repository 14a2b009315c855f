/*
 * Estimates what sales lines saved with zero COGS would have cost, and finds the products that
 * have no cost to use. One grouped query sums quantity and line subtotal per product and variant
 * over non-cancelled, non-consignment invoices in a half-open date range, optionally for one
 * branch. Two lookups then load cost fields, soft-deleted rows included. Each group is priced by
 * the cost hierarchy, and groups still without a positive cost feed the gap totals and the product
 * ranking.
 */
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Satış Planlama — Kâr veri katmanı
// Maliyet hiyerarşisi:
//  1. ProductVariant.CostPriceOverride
//  2. Product.CostPrice
//  3. Product.LastPurchasePrice
//  Hiçbiri yoksa ürün maliyet boşluğu listesine girer.
public sealed partial class ProfitPlanService : IProfitPlanService
{
    // Maliyet boşluğu: COGS'u sıfır kaydedilmiş satış satırlarında maliyeti bulunamayan
    // ürünler Top 8 + toplam maliyetsiz satış + toplam ürün sayısı.
    private async Task<CostGap> CostGapAsync(
        DateOnly start, DateOnly toExclusive, Guid? branch,
        CancellationToken ct)
    {
        // An empty or inverted range returns the empty result without touching the database.
        if (toExclusive <= start) return CostGap.None;
        // v2.13.52 — Konsinye otomatik satışlar CostGap analizinden hariç tutulur (yalnız gerçek stok
        // VariableCost'u teşhis edilebilir olmalı — lot satışı için operatör lot bazında gider).
        var lines = await (
                from l in _db.SalesInvoiceLines.AsNoTracking()
                join i in _db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals i.Id
                where i.Date >= start && i.Date < toExclusive
                      && i.Status != BusinessPlatform.Domain.Enums.DocumentStatus.Cancelled
                      && (branch == null || i.BranchId == branch)
                      && l.ConsignmentLotId == null
                      && l.CogsAmount == 0 && l.QtyBase > 0
                group l by new { l.ProductId, l.VariantId } into g
                select new
                {
                    g.Key.ProductId,
                    g.Key.VariantId,
                    Qty = g.Sum(x => x.QtyBase),
                    Sales = g.Sum(x => x.LineSubTotal)
                })
            .ToListAsync(ct);
        if (lines.Count == 0) return CostGap.None;

        var productIds = lines.Select(r => r.ProductId).Distinct().ToList();
        // Soft-delete filters are bypassed so that deleted products sold in the period still
        // resolve; a product that is still missing is skipped in the loop.
        var products = await _db.Products.AsNoTracking()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.IsService, p.CostPrice, p.LastPurchasePrice })
            .ToDictionaryAsync(p => p.Id, ct);

        var variantIds = lines.Where(r => r.VariantId.HasValue).Select(r => r.VariantId!.Value).Distinct().ToList();
        // With no variant ids the query is skipped and an empty map is used.
        var variants = variantIds.Count == 0
            ? new Dictionary<Guid, decimal?>()
            : await _db.ProductVariants.AsNoTracking()
                .IgnoreQueryFilters(["SoftDelete"])
                .Where(v => variantIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.CostPriceOverride, ct);

        decimal totalSales = 0, totalCost = 0, gapSales = 0;
        var byProduct = new Dictionary<Guid, (string Name, decimal Sales)>();

        foreach (var r in lines)
        {
            // Services and unresolved products are left out of every total, including total sales.
            if (!products.TryGetValue(r.ProductId, out var p) || p.IsService) continue;
            var cost = r.VariantId.HasValue ? variants.GetValueOrDefault(r.VariantId.Value) : null;
            // A zero or null variant override falls through: for override null, CostPrice 0 and
            // LastPurchasePrice 12, unitCost is 12, so 5 units add 60 to totalCost.
            var unitCost = cost is { } vv && vv > 0
                ? vv
                : p.CostPrice > 0 ? p.CostPrice : p.LastPurchasePrice;

            totalSales += r.Sales;
            if (unitCost > 0)
                totalCost += r.Qty * unitCost;
            else
            {
                gapSales += r.Sales;
                // Variants of one product add into a single entry; on the first hit the default
                // tuple supplies Sales 0.
                byProduct[p.Id] = (p.Name, byProduct.GetValueOrDefault(p.Id).Sales + r.Sales);
            }
        }

        var topItems = byProduct
            .OrderByDescending(m => m.Value.Sales)
            .Take(8)
            .Select(m => new PlanCostGapItemDto(m.Key, m.Value.Name, Math.Round(m.Value.Sales, 0, MidpointRounding.AwayFromZero)))
            .ToList();

        // Only total cost is rounded, to 2 places, and the final count covers every gap product,
        // not just the top eight.
        return new CostGap(
            totalSales,
            Math.Round(totalCost, 2, MidpointRounding.AwayFromZero),
            gapSales,
            topItems,
            byProduct.Count);
    }
}
