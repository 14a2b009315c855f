using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Support;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Erp;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class ReportService(AppDbContext db) : IReportService
{
    public async Task<IReadOnlyList<PeakHourCell>> GetPeakAsync(
        DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct)
    {
        // Bounds are local day starts: the range covers from the start of from to the start of the
        // day after to.
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));
        var invoices = await db.SalesInvoices.AsNoTracking()
            .Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toExclusiveUtc
                        && (branchId == null || s.BranchId == branchId)
                        && s.Status != SalesInvoiceStatus.Void)
            .Select(s => new { s.CreatedAt, s.TotalAmount })
            .ToListAsync(ct);
        // Invoices are converted to local time before grouping so hours and dates follow the
        // business day.
        var rows = invoices
            .Select(s => new { Local = DhakaClock.ToDhaka(s.CreatedAt), s.TotalAmount })
            .GroupBy(x => (Date: DateOnly.FromDateTime(x.Local.Date), x.Local.Hour))
            .Select(g => new { g.Key.Date, g.Key.Hour, Bills = g.Count(), Sales = g.Sum(x => x.TotalAmount) })
            .ToList();
        // Weekdays are numbered 1 to 7 with Monday as 1 and Sunday as 7.
        return rows.GroupBy(x => (x.Date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)x.Date.DayOfWeek, x.Hour))
            .Select(c => new PeakHourCell(c.Key.Item1, c.Key.Item2,
                c.Sum(x => x.Bills), c.Sum(x => x.Sales))).OrderBy(c => c.Weekday).ThenBy(c => c.Hour).ToList();
    }

    public async Task<PeakHoursReportDto> GetPeakHoursReportAsync(
        DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct)
    {
        var cells = await GetPeakAsync(from, to, branchId, ct);
        // The peak hour is the hour with most bills across all weekdays, sales breaking ties; an
        // empty range gives null.
        var peakHour = cells
            .GroupBy(c => c.Hour)
            .OrderByDescending(g => g.Sum(c => c.Bills))
            .ThenByDescending(g => g.Sum(c => c.Sales))
            .FirstOrDefault();
        // The busiest day is ranked by sales, not by bill count.
        var busiestDay = cells
            .GroupBy(c => c.Weekday)
            .OrderByDescending(g => g.Sum(c => c.Sales))
            .FirstOrDefault();
        var totalBills = cells.Sum(c => c.Bills);
        var totalSales = cells.Sum(c => c.Sales);
        return new PeakHoursReportDto(cells, peakHour?.Key, busiestDay?.Key, totalBills, totalSales);
    }

    public async Task<ProfitabilityReportDto> GetProfitabilityReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var pl = await GetProfitLossAsync(from, to, null, ct);
        // Invoices are filtered on UTC midnight bounds to match GetProfitLossAsync, not local day
        // starts.
        var sales = await db.SalesInvoices.Where(x => x.CreatedAt >= from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
                && x.CreatedAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
                && (x.Status == SalesInvoiceStatus.Posted || x.Status == SalesInvoiceStatus.Paid))
            .Select(x => new { x.TotalAmount, x.PartyId, x.CounterId }).ToListAsync(ct);
        // Margins are percentages of revenue rounded to one decimal: profit 250 on revenue 1000
        // gives 25.0.
        var grossMargin = pl.Revenue == 0 ? 0 : Math.Round(pl.Profit * 100 / pl.Revenue, 1);
        var netMargin = pl.Revenue == 0 ? 0 : Math.Round(pl.NetProfit * 100 / pl.Revenue, 1);
        var ticketAvg = sales.Count == 0 ? 0 : Math.Round(sales.Sum(x => x.TotalAmount) / sales.Count);
        var topCustomer = sales.Where(x => x.PartyId != null).Sum(x => x.TotalAmount);
        // The revenue base is at least 1 to avoid division by zero.
        var customerRevenuePct = sales.Count == 0 ? 0 : Math.Round(topCustomer * 100 / Math.Max(pl.Revenue, 1), 1);
        return new ProfitabilityReportDto(grossMargin, Math.Round(pl.Profit),
            new ProfitMoverDto(0, 0, 0, 0), new ProfitMoverDto(0, 0, 0, 0), ticketAvg, 0, customerRevenuePct,
            netMargin, 0, 0, [], [], [], [], [], [], []);
    }

    public async Task<ProductProfitabilityReportDto> GetProductProfitabilityReportAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A take of zero asks for every product row before the top ten by profit are kept.
        var productRows = await GetProductPerformanceAsync(from, to, 0, ct);
        var rows = productRows
            .OrderByDescending(r => r.Profit).Take(10)
            .Select((r, i) => new ProductProfitRowDto(r.Name, r.VariantName, r.QtySold,
                r.Revenue, r.Profit, r.Revenue == 0 ? 0 : Math.Round(r.Profit * 100 / r.Revenue, 1), i + 1))
            .ToArray();
        var totRev = rows.Sum(x => x.Revenue);
        var totProfit = rows.Sum(x => x.Profit);
        var tot = new ProductProfitTotalsDto(rows.Sum(x => x.QtySold), totRev, totProfit,
            totRev == 0 ? 0 : Math.Round(totProfit * 100 / totRev, 1));
        string[] colors = ["oklch(0.18 0.005 85)", "oklch(0.55 0.01 85)", "oklch(0.55 0.10 55)",
            "oklch(0.55 0.13 155)", "oklch(0.55 0.10 250)", "oklch(0.65 0.13 85)"];
        // At most six mix slices are built, matching the six colours.
        var mix = rows.Take(6).Select((r, i) => new ProductMixDto(r.Revenue, r.Name, colors[i])).ToArray();
        return new ProductProfitabilityReportDto(rows, tot, mix);
    }

    public async Task<InventoryAnalyticsReportDto> GetInventoryAnalyticsReportAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // This report uses UTC midnight boundaries instead of the local business day used by other
        // reports.
        var fromUtc = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var toExclusive = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var products = await db.Products.Where(p => p.TrackStock).ToListAsync(ct);
        // Every stock-tracked product starts with a zero usage entry, so products with no movement
        // still have a key.
        var usage = products.ToDictionary(p => p.Id, p => new ProductUsageMetric(p.Id, 0, 0, 0, 0, p.MovingAvgCost));
        var moves = await db.StockMovements
            .Where(m => m.CreatedAt >= fromUtc && m.CreatedAt < toExclusive)
            .Select(m => new { m.ProductId, m.Type, m.Quantity, m.PostedAt }).ToListAsync(ct);
        foreach (var m in moves)
        {
            // Movements for products that do not track stock are skipped.
            if (!usage.TryGetValue(m.ProductId, out var u)) continue;
            var qty = Math.Abs(m.Quantity);
            // Distinct selling days are collected into the shared Days set; the with copy below
            // keeps the same set.
            if (m.Type == StockMovementType.SalesInvoice) u.Days.Add(m.PostedAt.Date);
            if (m.Type == StockMovementType.SalesInvoice || m.Type == StockMovementType.SalesReturn)
                usage[m.ProductId] = u with
                {
                    Days = u.Days,
                    QtySold = u.QtySold + (m.Type == StockMovementType.SalesInvoice ? qty : -qty)
                };
        }
        var score = usage.Values
            .Where(u => u.QtySold > 0)
            .OrderByDescending(u => u.QtySold)
            .Select((u, i) => new ProductUsageMetric(u.ProductId, u.QtySold,
                u.Days.Count, u.CarryingCost, i + 1, u.AvgCost))
            .ToArray();
        var slow = score
            .OrderBy(u => u.QtySold)
            .ThenBy(u => u.RankScore)
            .Take(15)
            .ToArray();
        // The product summary covers 29 days before from, so a one-day range still looks at 30
        // days of sales.
        var productSummaries = await GetProductPerformanceAsync(from.AddDays(-29), to, 0, ct);
        var orders = await db.EmiOrders.Where(o => o.Status == EmiOrderStatus.Active).Select(o => new
        {
            CashPrice = o.CashPrice * 0.6m,
            Markup = o.InterestAmount * 0.6m,
            DownPayment = 0m,
            Financed = o.FinancedAmount * 0.6m
        }).ToListAsync(ct);
        var collections = await db.EmiInstallments
            .Where(i => i.PaidAt >= from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
                        && i.PaidAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
            .Select(i => new EmiCollectionRow(i.PaidAt.UtcDateTime, i.Amount))
            .ToListAsync(ct);
        var ready = new StockAgingBucketDto(
            usage.Values.Where(u => u.Days.Count > 0).Sum(x => x.QtySold),
            usage.Values.Where(u => u.Days.Count > 0).Sum(x => x.QtySold * x.AvgCost), "< ৭ দিন", "var(--accent-strong)");
        return new InventoryAnalyticsReportDto(
            new ProductSelectionStatsDto(
                score.OrderByDescending(u => u.DistinctDays).FirstOrDefault()?.QtySold ?? 0,
                score.OrderByDescending(u => u.DistinctDays).FirstOrDefault()?.DistinctDays ?? 0),
            new SlowMovingStatsDto(slow.Sum(x => x.QtySold), slow.Sum(x => x.CarryingCost)),
            productSummaries.OrderByDescending(r => r.StockValue).Take(6)
                .Select(r => new TopInventoryValueDto(r.Name, r.StockValue)).ToList(),
            productSummaries.OrderBy(r => r.StockQty).ThenByDescending(r => r.StockValue).Take(20)
                .Select(r => new StockAlertDto(r.Name, r.VariantName ?? "—", r.StockQty, 10)).ToList(),
            [ready], orders.Count == 0 ? 0 : collections.Sum(x => x.Amount) / orders.Count);
    }

    public async Task<ProductPurchaseStatsDto> GetProductPurchaseStatsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));
        // All purchase invoices in the local-day window count, regardless of status.
        var q = from l in db.PurchaseInvoiceLines
                join inv in db.PurchaseInvoices on l.PurchaseInvoiceId equals inv.Id
                where inv.CreatedAt >= fromUtc
                      && inv.CreatedAt < toExclusiveUtc
                select new { l.ProductId, l.Quantity, l.UnitCost, l.LineTotal };
        var rows = await q.ToListAsync(ct);
        // An empty range returns zero totals and empty lists before any product or category
        // lookups run.
        if (rows.Count == 0)
            return new ProductPurchaseStatsDto(0, 0, [], [], [], []);

        var productIds = rows.Select(r => r.ProductId).Distinct().ToArray();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.CategoryId })
            .ToDictionaryAsync(x => x.Id, x => x.CategoryId, ct);
        var categories = await db.Categories.AsNoTracking()
            .Where(c => !c.IsDeleted)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        // Deleted categories are left out of the name map, so their products fall back to the dash
        // name.
        var categoryMap = categories.ToDictionary(x => x.Id, x => x.Name);

        var byProduct = rows
            .GroupBy(r => r.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => x.Quantity), Value = g.Sum(x => x.LineTotal) })
            .OrderByDescending(x => x.Value)
            .ToList();
        var top5 = byProduct.Take(5).Select(x => new TopPurchasedProductDto(
            x.Qty,
            x.Value,
            categoryMap.GetValueOrDefault(
                products.TryGetValue(x.ProductId, out var catId) ? catId : Guid.Empty,
                "—")))
            .ToList();

        var byCategory = rows
            .Select(r => new { CategoryId = products.TryGetValue(r.ProductId, out var c) ? c : (Guid?)null, TotalCost = r.LineTotal })
            .GroupBy(x => x.CategoryId)
            .Select(g => new
            {
                CategoryId = g.Key,
                ItemCount = g.Count(),
                TotalCost = g.Sum(r => r.TotalCost)
            })
            .ToList();

        var byCategoryOrdered = byCategory.OrderByDescending(x => x.TotalCost).ToList();
        var purchaseByCategory = byCategoryOrdered.Select(x => new
        {
            Category = categoryMap.GetValueOrDefault(x.CategoryId ?? Guid.Empty, "—"),
            x.ItemCount,
            x.TotalCost
        })
            .ToList();
        var topCategoryByAmount = purchaseByCategory.Select(x => new TopPurchaseCategoryAmountDto(x.TotalCost, x.Category)).ToList();
        var topCategoryByItemCount = purchaseByCategory.Select(x => new TopPurchaseCategoryItemsDto(x.ItemCount, x.Category)).ToList();
        string resolveCategoryName(Guid? catId) => catId != null ? (categoryMap.TryGetValue(catId.Value, out var n) ? n : "—") : "—";

        var byCategoryForPie = byCategory
            .Select(g => new { CatName = resolveCategoryName(g.CategoryId), g.TotalCost })
            .ToList();
        var pieSlices = new List<PurchasePieSliceDto>(6);
        // The first five slices are per product but labelled with the product's category name, and
        // their percentages use the grand total of all purchases.
        pieSlices.AddRange(byProduct.Take(5).Select((x, i) =>
        {
            var name = categoryMap.GetValueOrDefault(
                products.TryGetValue(x.ProductId, out var catId) ? catId : Guid.Empty, "—");
            return new PurchasePieSliceDto(
                x.Value,
                name,
                x.Value == 0 ? 0 : Math.Round(x.Value * 100 / Math.Max(1, byProduct.Sum(y => y.Value)), 1),
                $"var(--pos-{i + 1})");
        }));
        var catTopN = byCategoryForPie.OrderByDescending(g => g.TotalCost).Take(5).ToList();
        var catOtherTotal = byCategoryForPie.OrderByDescending(g => g.TotalCost).Skip(5).Sum(g => g.TotalCost);
        // restTotal counts purchases whose product has no category in the name map; together with
        // categories past the top five they form the others slice.
        var restTotal = rows
            .Where(r => !products.TryGetValue(r.ProductId, out var cid) || !categoryMap.ContainsKey(cid))
            .Sum(r => r.LineTotal);
        pieSlices.AddRange(catTopN.Select((g, i) => new PurchasePieSliceDto(
            g.TotalCost,
            g.CatName,
            Math.Round(g.TotalCost * 100 / Math.Max(1, byProduct.Sum(y => y.Value)), 1),
            $"var(--pos-{((i + 5) > 8 ? 8 : (i + 5))})")));
        if (catOtherTotal + restTotal > 0)
            pieSlices.Add(new PurchasePieSliceDto(
                catOtherTotal + restTotal,
                "অন্যান্য",
                Math.Round((catOtherTotal + restTotal) * 100 / Math.Max(1, byProduct.Sum(y => y.Value)), 1),
                "var(--pos-8)"));

        return new ProductPurchaseStatsDto(
            byCategory.Sum(x => x.ItemCount),
            byCategory.Sum(x => x.TotalCost),
            top5,
            topCategoryByAmount,
            topCategoryByItemCount,
            pieSlices);
    }

    /// <summary>
    /// The to date is not used; balances are always the current ones.
    /// </summary>
    public async Task<ProductStockAnalyticsDto> GetProductStockAnalyticsAsync(DateOnly to, CancellationToken ct)
    {
        // Only warehouses marked active contribute to the balances.
        var balancesQuery = from b in db.StockBalances
                            join w in db.Warehouses on b.WarehouseId equals w.Id
                            where w.IsActive
                            select new
                            {
                                b.ProductId,
                                b.VariantId,
                                b.QtyBase
                            };

        var balances = await balancesQuery.ToListAsync(ct);
        var variantIds = balances
            .Where(b => b.VariantId != null)
            .Select(b => b.VariantId)
            .Distinct()
            .ToArray();

        var avgCosts = await db.ProductAverageCosts.ToDictionaryAsync(
            c => (c.ProductId, c.VariantId), c => c.MovingAvgCost, ct);

        // Join variant costs via projection
        var variantCosts = await db.ProductVariants
            .Where(v => variantIds.Contains(v.Id))
            .Join(db.Products, v => v.ProductId, p => p.Id,
                (v, p) => new { Variant = v, Product = p })
            .Select(vp => new
            {
                VariantId = vp.Variant.Id,
                Cost = (decimal?)(vp.Variant.CostPrice ?? vp.Product.CostPrice) ?? 0m
            })
            .ToDictionaryAsync(x => x.VariantId, x => x.Cost, ct);

        var groupedQuery = balances
            .GroupBy(b => b.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                TotalStockQty = g.Sum(x => x.QtyBase),
                TotalStockValue = g.Sum(x =>
                {
                    decimal cost;
                    // A product-level balance with no variant always gets zero cost here, because
                    // both cost lookups need a variant id.
                    if (x.VariantId is Guid vid && avgCosts.TryGetValue((g.Key, vid), out var avgCost) && avgCost > 0)
                        cost = avgCost;
                    else if (x.VariantId is Guid vid2 && variantCosts.TryGetValue(vid2, out var vc))
                        cost = vc;
                    else
                        cost = 0m;
                    return x.QtyBase * cost;
                })
            })
            .OrderByDescending(x => x.TotalStockValue)
            .ToList();

        // Load products separately
        var productIds = groupedQuery.Select(x => x.ProductId).ToArray();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku })
            .ToDictionaryAsync(x => x.Id, ct);

        var rows = groupedQuery.Select(g =>
        {
            var product = products.TryGetValue(g.ProductId, out var p) ? p : null;
            // Products missing from the lookup are dropped before taking the top five, so deleted
            // products never take a slot.
            return product == null ? null : new TopInventoryProductInfoDto(
                g.TotalStockValue,
                product.Name,
                product.Sku,
                g.TotalStockQty);
        })
        .Where(r => r != null)
        .Take(5)
        .Select(r => r!)
        .ToList();

        var variantRows = balances
            .Where(b => b.VariantId != null)
            .GroupBy(b => b.VariantId!.Value)
            .Select(g =>
            {
                var totalQty = g.Sum(x => x.QtyBase);
                var totalValue = g.Sum(x =>
                {
                    decimal cost;
                    if (avgCosts.TryGetValue((x.ProductId, x.VariantId!.Value), out var avgCost) && avgCost > 0)
                        cost = avgCost;
                    else if (variantCosts.TryGetValue(x.VariantId!.Value, out var vc))
                        cost = vc;
                    else
                        cost = 0m;
                    return x.QtyBase * cost;
                });
                return new { VariantId = g.Key, TotalQty = totalQty, TotalValue = totalValue };
            })
            .OrderByDescending(x => x.TotalValue)
            .Take(3)
            .ToList();

        var topVariantIds = variantRows.Select(r => r.VariantId).ToArray();
        var variantNames = await db.ProductVariants.AsNoTracking()
            .Where(v => topVariantIds.Contains(v.Id))
            .Select(v => new
            {
                v.Id,
                v.VariantName,
                v.Sku
            })
            .ToDictionaryAsync(x => x.Id, ct);

        // variantRows already holds at most three rows, so the repeated Take(3) has no further
        // effect.
        var topFiveVariantsByValue = variantRows.Take(3).Select(x => new TopInventoryProductVariantDto(
            x.TotalValue,
            variantNames.TryGetValue(x.VariantId, out var vn) ? vn.VariantName : "—",
            vn?.Sku ?? "",
            x.TotalQty))
            .ToList();

        var topVariantQty = variantRows.Take(3).Select(x => new TopInventoryProductQtyDto(
            x.TotalQty,
            variantNames.TryGetValue(x.VariantId, out var vn) ? vn.VariantName : "—",
            vn?.Sku ?? ""))
            .ToList();

        var topQty = groupedQuery
            .OrderByDescending(x => x.TotalStockQty)
            .Select(g =>
            {
                var product = products.TryGetValue(g.ProductId, out var p) ? p : null;
                return product == null ? null : new TopInventoryProductQtyDto(
                    g.TotalStockQty,
                    product.Name,
                    product.Sku);
            })
            .Where(r => r != null)
            .Take(3)
            .Select(r => r!)
            .ToList();

        return new ProductStockAnalyticsDto(
            rows,
            topFiveVariantsByValue,
            topQty,
            topVariantQty);
    }

    public async Task<IReadOnlyList<ProductPerformanceRow>> GetProductPerformanceAsync(
        DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));
        // Every invoice status but void is included here, unlike most other sales
        // queries in this service.
        var lines = await (from l in db.SalesInvoiceLines
                           join inv in db.SalesInvoices on l.SalesInvoiceId equals inv.Id
                           where inv.CreatedAt >= fromUtc && inv.CreatedAt < toExclusiveUtc
                                 && inv.Status != SalesInvoiceStatus.Void
                           select new { l.ProductId, l.VariantId, Qty = l.Quantity, Revenue = l.LineTotal, Cogs = l.CostTotal })
            .ToListAsync(ct);

        // Sales return movements
        var returnMovements = await (from m in db.StockMovements
                                     where m.Type == StockMovementType.SalesReturn
                                     where m.PostedAt >= fromUtc && m.PostedAt < toExclusiveUtc
                                     select new { m.ProductId, m.VariantId, m.Quantity, m.UnitCost })
            .ToListAsync(ct);

        // Rows are keyed by product and variant together, so a product sold as several variants
        // yields one row per variant.
        var groupedLines = lines
            .GroupBy(x => (x.ProductId, x.VariantId))
            .Select(g => new
            {
                ProductId = g.Key.ProductId,
                VariantId = g.Key.VariantId,
                Qty = g.Sum(x => x.Qty),
                Revenue = g.Sum(x => x.Revenue),
                Cogs = g.Sum(x => x.Cogs)
            })
            .ToList();

        // Extract return quantity per product+variant key
        var returnQtyMap = returnMovements
            .GroupBy(x => (x.ProductId, x.VariantId))
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.VariantId,
                ReturnQty = Math.Abs(g.Sum(x => x.Quantity))
            })
            .ToDictionary(x => (x.ProductId, x.VariantId), x => x.ReturnQty);

        // Purchase value per product
        var purchaseValues = await (from l in db.PurchaseInvoiceLines
                                    join inv in db.PurchaseInvoices on l.PurchaseInvoiceId equals inv.Id
                                    where inv.CreatedAt >= fromUtc && inv.CreatedAt < toExclusiveUtc
                                    group l by l.ProductId into g
                                    select new { ProductId = g.Key, Value = g.Sum(x => x.LineTotal) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Value, ct);

        var profit = groupedLines.Select(x => new
        {
            ProductId = x.ProductId,
            VariantId = x.VariantId,
            Qty = x.Qty,
            Rev = x.Revenue,
            Cost = x.Cogs,
            Profit = x.Revenue - x.Cogs
        }).ToList();

        // Load products separately (no navigation property)
        var productIds = profit.Select(x => x.ProductId).Distinct().ToArray();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku })
            .ToDictionaryAsync(x => x.Id, ct);

        // Load variants separately
        var variantIds = profit.Select(x => x.VariantId).Distinct().Where(id => id != null).ToArray();
        var variants = await db.ProductVariants.AsNoTracking()
            .Where(v => variantIds.Contains(v.Id))
            .Select(v => new { v.Id, v.VariantName, v.Sku })
            .ToDictionaryAsync(x => x.Id, ct);

        // Load stock balances separately
        var balances = await db.StockBalances.AsNoTracking()
            .GroupBy(b => new { b.ProductId, b.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, QtyBase = g.Sum(x => x.QtyBase) })
            .ToDictionaryAsync(x => (x.ProductId, x.VariantId), x => x.QtyBase, ct);

        var avgCosts = await db.ProductAverageCosts.ToDictionaryAsync(
            c => (c.ProductId, c.VariantId), c => (decimal?)c.MovingAvgCost, ct);
        var productCosts = await db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.CostPrice })
            .ToDictionaryAsync(x => x.Id, x => x.CostPrice, ct);
        var variantCosts = await db.ProductVariants
            .AsNoTracking()
            .Where(v => variantIds.Contains(v.Id))
            .Select(v => new { v.Id, v.CostPrice })
            .ToDictionaryAsync(x => x.Id, x => x.CostPrice, ct);

        var performanceRows = profit.Select(x =>
        {
            var product = products.TryGetValue(x.ProductId, out var p) ? p : null;
            if (product == null) return null;

            // The variant is only looked up when it belongs to a sold line; otherwise the variant
            // name and SKU are null.
            var variant = variantIds.Contains(x.VariantId) ? variants.TryGetValue(x.VariantId!.Value, out var v) ? v : null : null;
            var stockQty = balances.TryGetValue((x.ProductId, x.VariantId), out var qty) ? qty : 0;
            var returnQty = returnQtyMap.TryGetValue((x.ProductId, x.VariantId), out var rq) ? rq : 0m;

            // Compute stock value using avg cost (matching GetProductStockAnalyticsAsync)
            var avgCost = avgCosts.TryGetValue((x.ProductId, x.VariantId), out var ac) ? ac : null;
            decimal stockValue;
            // Cost precedence is positive moving average, then positive variant cost, then
            // positive product cost, else zero.
            if (avgCost is > 0m)
                stockValue = stockQty * avgCost.Value;
            else if (x.VariantId is Guid variantId && variantCosts.TryGetValue(variantId, out var vc) && vc is > 0m)
                stockValue = stockQty * vc.Value;
            else if (productCosts.TryGetValue(x.ProductId, out var pc) && pc is > 0m)
                stockValue = stockQty * pc.Value;
            else
                stockValue = 0m;

            return new ProductPerformanceRow(
                x.ProductId,
                product.Name,
                product.Sku,
                x.VariantId,
                variant?.VariantName,
                variant?.Sku,
                x.Qty,
                x.Rev,
                x.Cost,
                x.Profit,
                x.Rev,
                returnQty,
                x.Rev == 0 ? 0 : Math.Round(x.Profit * 100 / x.Rev, 1),
                stockQty,
                stockValue,
                purchaseValues.TryGetValue(x.ProductId, out var pv) ? pv : 0m);
        })
        .ToList()
        .Where(r => r != null)
        .Select(r => r!)
        .OrderByDescending(r => r.Revenue)
        .ThenByDescending(r => r.QtySold);

        // A take of zero or less returns every row.
        return (take > 0 ? performanceRows.Take(take) : performanceRows).ToList();
    }

    public async Task<SalesForecastReportDto> GetSalesForecastReportAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        var timelineEnd = to;
        var timelineStart = from;
        // Ranges shorter than 7 days or longer than 92 days are replaced by the 31 days ending on
        // the last day of the previous UTC month.
        if ((timelineEnd.DayNumber - timelineStart.DayNumber + 1) is < 7 or > 92)
        {
            timelineEnd = new DateOnly(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddDays(-1);
            timelineStart = timelineEnd.AddDays(-30);
        }

        var monthly = await GetMonthlySalesForecastAsync(timelineStart, timelineEnd, ct);
        var trendSeries = monthly
            .Select(m => new SalesForecastMonthDto(m.Month, m.Net, m.Orders))
            .ToArray();

        var trendPoints = new SalesForecastTrendPointDto[trendSeries.Length];
        for (var i = 0; i < trendSeries.Length; i++)
        {
            var xIndex = i + 1;
            var yCriteria = (double)trendSeries[i].Net;
            // As in GetSalesForecastTrendAsync, trend and baseline are series-wide averages
            // repeated on every point.
            var trend = (double)trendSeries.Sum(s => s.Net) / trendSeries.Length;
            var baseline = (double)trendSeries.Sum(s => s.Net / Math.Max(1, s.Orders)) / trendSeries.Length;

            trendPoints[i] = new SalesForecastTrendPointDto(xIndex, yCriteria, trend, baseline,
                trendSeries[i].Month, 0,
                0m, 0m);
        }

        // Net sales per calendar month
        var invoiceRows = await db.SalesInvoices.AsNoTracking()
            .Where(x => (x.Status == SalesInvoiceStatus.Posted || x.Status == SalesInvoiceStatus.Paid)
                        && x.Date >= from && x.Date <= to)
            .Select(x => new { x.Date.Year, x.Date.Month, Amount = x.TotalAmount })
            .ToListAsync(ct);
        var byMonth = invoiceRows
            .GroupBy(x => (x.Year, x.Month), x => x.Amount)
            .ToDictionary(g => g.Key, g => g.Sum());

        var months = byMonth.Select(kv => new
        {
            Year = kv.Key.Year,
            Month = kv.Key.Month,
            Net = kv.Value,
            Orders = 0
        }).OrderBy(x => x.Year).ThenBy(x => x.Month).ToArray();
        // Deviation analysis vs average
        var avg = months.Length > 0 ? months.Sum(x => x.Net) / months.Length : 0;
        var forecasts = months.Select(m =>
            new SalesForecastMonthDto($"{m.Year:D4}-{m.Month:D2}", m.Net, m.Orders)
        ).ToArray();

        var n = forecasts.Length;
        // Slope is an ordinary least-squares fit of monthly net against the month index 0..n-1;
        // with one month the denominator is zero and the slope is 0.
        double AverageX(int start, int count) => Enumerable.Range(start, count).Average(i => (double)i);
        var meanX = n == 0 ? 0.0 : AverageX(0, n);
        var meanY = n == 0 ? 0.0 : months.Average(f => (double)f.Net);
        var denominator = forecasts.Select((_, i) => Math.Pow(i - meanX, 2)).Sum();
        var slope = denominator == 0
            ? 0m
            : (decimal)(forecasts.Select((o, i) => ((i - meanX) * ((double)o.Net - meanY))).Sum() / denominator);

        var currentForecast = n == 0 ? 0 : forecasts[^1].Net;
        // Growth compares the last month with the average month: last 120 and average 100 gives
        // 20.0 percent.
        var growthPct = avg == 0 ? 0 : Math.Round(((double)currentForecast - (double)avg) * 100 / (double)avg, 1);

        var monthlyData = months
            .Select((m, i) => new SalesForecastMonthDto($"{m.Year:D4}-{m.Month:D2}", m.Net, m.Orders))
            .ToArray();

        return new SalesForecastReportDto(
            forecasts.Length > 0 ? forecasts[^1].Net : 0,
            0,
            slope,
            (decimal)growthPct,
            trendPoints,
            monthlyData);
    }

    /// <summary>Monthly net-sales trend points for the last <paramref name="monthCount"/> months.</summary>
    public async Task<IReadOnlyList<SalesForecastTrendPointDto>> GetSalesForecastTrendAsync(
        DateOnly to, int monthCount, CancellationToken ct)
    {
        // The month count is clamped to 3 through 48 before the start month is derived.
        monthCount = Math.Clamp(monthCount, 3, 48);
        // For to = 15 June and monthCount 6 the series runs from 1 January through 30 June.
        var start = new DateOnly(to.Year, to.Month, 1).AddMonths(-(monthCount - 1));
        var end = new DateOnly(to.Year, to.Month, DateTime.DaysInMonth(to.Year, to.Month));
        var monthly = await GetMonthlySalesForecastAsync(start, end, ct);
        var series = monthly.Select(m => new SalesForecastMonthDto(m.Month, m.Net, m.Orders)).ToArray();

        var points = new SalesForecastTrendPointDto[series.Length];
        for (var i = 0; i < series.Length; i++)
        {
            var xIndex = i + 1;
            var yCriteria = (double)series[i].Net;
            // Trend and baseline are averages over the whole series, so every point carries the
            // same two values.
            var trend = (double)series.Sum(s => s.Net) / series.Length;
            // Baseline averages each month's net per order, with at least one order assumed to
            // avoid division by zero.
            var baseline = (double)series.Sum(s => s.Net / Math.Max(1, s.Orders)) / series.Length;

            points[i] = new SalesForecastTrendPointDto(xIndex, yCriteria, trend, baseline,
                series[i].Month, 0,
                0m, 0m);
        }

        return points;
    }

    public async Task<IReadOnlyList<SalesForecastMonthlyDto>> GetProductForecastAsync(
        DateOnly from, DateOnly to, Guid? variantId, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));

        // Movements are filtered on the variant id alone, so a null variantId matches every
        // movement without a variant across all products.
        var movements = await (from m in db.StockMovements
                               where m.PostedAt >= fromUtc && m.PostedAt < toExclusiveUtc
                                     && m.VariantId == variantId
                               group m by m.Type into g
                               select new { Type = g.Key, Qty = g.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.Type, x => x.Qty, ct);

        var sales = movements.GetValueOrDefault(StockMovementType.SalesInvoice);
        var returns = movements.GetValueOrDefault(StockMovementType.SalesReturn);
        // Returns are taken as absolute values so either sign convention for return movements
        // reduces net sales.
        var net = sales - Math.Abs(returns);

        // The single returned point is always labelled with the current UTC month, regardless of
        // the requested range.
        var monthly = new SalesForecastMonthlyDto
        {
            Month = $"{DateTime.UtcNow.Year:D4}-{DateTime.UtcNow.Month:D2}",
            Year = DateTime.UtcNow.Year,
            Period = DateTime.UtcNow.ToString("yyyy-MM"),
            Net = net,
            Orders = 0,
            Actions = null,
            Units = net,
            AvgPerOrder = 0,
            AvgTicketValue = 0,
            RevenueVsVolume = 0,
            Variance = 0,
            Comment = ""
        };
        return new[] { monthly };
    }

    /// <summary>Net sales by month between first and last calendar months touched by [from, to].</summary>
    private async Task<MonthlySalesForecastDto[]> GetMonthlySalesForecastAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The range is widened to whole calendar months, so 10 March to 5 May covers 1 March to 31
        // May.
        var startMonth = new DateOnly(from.Year, from.Month, 1);
        var endMonth = new DateOnly(to.Year, to.Month, DateTime.DaysInMonth(to.Year, to.Month));

        var sales = db.SalesInvoices.Where(x => (x.Status == SalesInvoiceStatus.Posted || x.Status == SalesInvoiceStatus.Paid)
            && x.Date >= startMonth && x.Date <= endMonth);
        var returns = db.SalesReturns.Where(x => (x.Status == SalesReturnStatus.Posted || x.Status == SalesReturnStatus.Completed)
            && x.Date >= startMonth && x.Date <= endMonth);

        var salesRows = await sales.Select(x => new
        {
            x.Date.Year,
            x.Date.Month,
            x.TotalAmount
        }).ToListAsync(ct);

        var returnRows = await returns.Select(x => new { x.Date.Year, x.Date.Month, x.TotalAmount }).ToListAsync(ct);

        // Returns are negated before grouping so sales and returns can be told apart by sign
        // within one month group.
        var grouped = salesRows.Concat(returnRows.Select(r => new { r.Year, r.Month, TotalAmount = -r.TotalAmount }))
            .GroupBy(x => new { x.Year, x.Month })
            .Select(g =>
            {
                var monthSales = g.Where(x => x.TotalAmount > 0).Sum(x => x.TotalAmount);
                var monthReturns = Math.Abs(g.Where(x => x.TotalAmount < 0).Sum(x => x.TotalAmount));
                var net = monthSales - monthReturns;
                // Orders counts only positive rows, so zero-amount invoices are left out of both
                // the count and the average ticket.
                var invoiceCount = g.Count(x => x.TotalAmount > 0);
                return new MonthlySalesForecastDto
                {
                    Month = $"{g.Key.Year:D4}-{g.Key.Month:D2}",
                    Year = g.Key.Year,
                    Period = g.Key.Year.ToString(),
                    Net = net,
                    Orders = invoiceCount,
                    Actions = g.Sum(x => x.TotalAmount > 0 ? 1 : 0),
                    Units = 0,
                    AvgPerOrder = invoiceCount == 0 ? 0 : Math.Round(monthSales / invoiceCount),
                    AvgTicketValue = invoiceCount == 0 ? 0 : Math.Round(monthSales / invoiceCount),
                    RevenueVsVolume = 0,
                    Variance = 0,
                    Comment = ""
                };
            })
            .OrderBy(x => x.Year)
            .ThenBy(x => x.Month)
            .ToArray();

        return grouped;
    }

    /// <summary>Category-level sales, cost, margin and purchase metrics.</summary>
    public async Task<IReadOnlyList<CategoryPerformanceRow>> GetCategoryPerformanceAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));

        // Aggregate sales per product (respecting invoice status)
        var saleLines = await (from l in db.SalesInvoiceLines
                               join inv in db.SalesInvoices on l.SalesInvoiceId equals inv.Id
                               where inv.CreatedAt >= fromUtc
                                     && inv.CreatedAt < toExclusiveUtc
                                     && (inv.Status == SalesInvoiceStatus.Posted || inv.Status == SalesInvoiceStatus.Paid)
                               select new
                               {
                                   l.ProductId,
                                   Qty = l.Quantity,
                                   Revenue = l.LineTotal,
                                   Cogs = l.CostTotal
                               })
            .ToListAsync(ct);
        // Only posted or paid invoices count here, unlike GetProductPerformanceAsync, which takes
        // every invoice status except void.
        var salesByProduct = saleLines
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => new
            {
                Qty = g.Sum(x => x.Qty),
                Revenue = g.Sum(x => x.Revenue),
                Cogs = g.Sum(x => x.Cogs)
            });

        // Product to category map and category names
        var productCategories = await db.Products
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);
        var categoryNames = await db.Categories
            .AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Purchase values per product
        var purchaseValues = await (from l in db.PurchaseInvoiceLines
                                    join inv in db.PurchaseInvoices on l.PurchaseInvoiceId equals inv.Id
                                    where inv.CreatedAt >= fromUtc
                                          && inv.CreatedAt < toExclusiveUtc
                                    group l by l.ProductId into g
                                    select new
                                    {
                                        ProductId = g.Key,
                                        Value = g.Sum(x => x.LineTotal)
                                    })
            .ToDictionaryAsync(x => x.ProductId, x => x.Value, ct);

        // Build category performance rows
        var rows = salesByProduct
            .GroupBy(kv => productCategories.TryGetValue(kv.Key, out var categoryId) ? categoryId : Guid.Empty)
            .Select(group =>
            {
                var items = group.Select(kv => kv.Value).ToList();
                var qty = items.Sum(x => x.Qty);
                var revenue = items.Sum(x => x.Revenue);
                var cogs = items.Sum(x => x.Cogs);
                var profit = revenue - cogs;
                // Purchases are counted only for products that also sold in the range; purchased
                // but unsold products do not contribute.
                var purchases = group.Sum(kv => purchaseValues.TryGetValue(kv.Key, out var value) ? value : 0m);

                return new CategoryPerformanceRow(
                    group.Key,
                    categoryNames.TryGetValue(group.Key, out var name) ? name : "—",
                    qty,
                    revenue,
                    cogs,
                    profit,
                    revenue == 0 ? 0 : Math.Round(profit * 100 / revenue, 1),
                    purchases);
            })
            .OrderByDescending(r => r.Revenue)
            .ToList();

        return rows;
    }

    public async Task<IReadOnlyList<BranchPerformanceRow>> GetBranchPerformanceAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // Without a start date the window begins on 1 January of the current UTC year.
        var effectiveFrom = from ?? new DateOnly(DateTime.UtcNow.Year, 1, 1);
        // Without an end date the window runs up to the current instant; with one it ends at the
        // local start of the following day.
        var effectiveTo = to.HasValue ? DhakaClock.DhakaDayStartUtc(to.Value.AddDays(1)) : DateTime.UtcNow;
        // Return costs and other filters on plain dates use lastDay, which defaults to today's UTC
        // date when no end date is given.
        var lastDay = to ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var startUtc = DhakaClock.DhakaDayStartUtc(effectiveFrom);

        var branches = await db.Branches
            .AsNoTracking()
            .Where(b => b.IsActive)
            .ToListAsync(ct);

        var branchIds = branches.Select(b => b.Id).ToList();

        var salesData = await db.SalesInvoices
            .AsNoTracking()
            .Where(x => branchIds.Contains(x.BranchId) && x.CreatedAt >= startUtc && x.CreatedAt < effectiveTo
                        && (x.Status == SalesInvoiceStatus.Posted || x.Status == SalesInvoiceStatus.Paid))
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, TotalSales = g.Sum(x => x.TotalAmount), BillCount = g.Count() })
            .ToListAsync(ct);
        var salesMap = salesData.ToDictionary(x => x.BranchId, x => x);

        var purchaseData = await db.PurchaseInvoices
            .AsNoTracking()
            .Where(x => branchIds.Contains(x.BranchId) && x.CreatedAt >= startUtc && x.CreatedAt < effectiveTo)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, TotalPurchases = g.Sum(x => x.TotalAmount) })
            .ToListAsync(ct);
        var purchaseMap = purchaseData.ToDictionary(x => x.BranchId, x => x);

        var returnsData = await db.SalesReturns
            .AsNoTracking()
            .Where(x => branchIds.Contains(x.BranchId) && x.CreatedAt >= startUtc && x.CreatedAt < effectiveTo)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, TotalReturns = g.Sum(x => x.TotalAmount) })
            .ToListAsync(ct);
        var returnsMap = returnsData.ToDictionary(x => x.BranchId, x => x);

        var costsData = await db.Set<ReturnLineCost>()
            .AsNoTracking()
            .Where(x => x.BranchId != Guid.Empty && branchIds.Contains(x.BranchId) && x.ReturnDate >= effectiveFrom && x.ReturnDate <= lastDay)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, TotalCost = g.Sum(x => x.CostTotal) })
            .ToListAsync(ct);
        var costsMap = costsData.ToDictionary(x => x.BranchId, x => x);

        var expensesData = await db.Expenses
            .AsNoTracking()
            .Where(x => branchIds.Contains(x.BranchId) && x.CreatedAt >= startUtc && x.CreatedAt < effectiveTo)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, TotalExpenses = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var expensesMap = expensesData.ToDictionary(x => x.BranchId, x => x);

        // Ledger area dates are converted at UTC midnight while the bounds are local day starts,
        // so entries near the boundary may fall in a neighbouring window.
        var otherIncomeData = await db.CashLedgerEntries
            .AsNoTracking()
            .Where(x => branchIds.Contains(x.BranchId) && x.Kind == CashLedgerEntryKind.Other && x.Credit > x.Debit && x.AreaDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) >= startUtc && x.AreaDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) < effectiveTo)
            .GroupBy(x => x.BranchId)
            .Select(g => new { BranchId = g.Key, OtherIncome = g.Sum(x => x.Credit - x.Debit) })
            .ToListAsync(ct);
        var otherIncomeMap = otherIncomeData.ToDictionary(x => x.BranchId, x => x);

        // Only active branches are listed, and a branch with no activity still gets a row of
        // zeros.
        return branches.Select(b => new BranchPerformanceRow(
            b.Id,
            b.Name,
            salesMap.GetValueOrDefault(b.Id)?.TotalSales ?? 0,
            salesMap.GetValueOrDefault(b.Id)?.BillCount ?? 0,
            purchaseMap.GetValueOrDefault(b.Id)?.TotalPurchases ?? 0,
            returnsMap.GetValueOrDefault(b.Id)?.TotalReturns ?? 0,
            costsMap.GetValueOrDefault(b.Id)?.TotalCost ?? 0,
            (salesMap.GetValueOrDefault(b.Id)?.TotalSales ?? 0) - (costsMap.GetValueOrDefault(b.Id)?.TotalCost ?? 0),
            expensesMap.GetValueOrDefault(b.Id)?.TotalExpenses ?? 0,
            (salesMap.GetValueOrDefault(b.Id)?.TotalSales ?? 0) - (costsMap.GetValueOrDefault(b.Id)?.TotalCost ?? 0) - (expensesMap.GetValueOrDefault(b.Id)?.TotalExpenses ?? 0),
            otherIncomeMap.GetValueOrDefault(b.Id)?.OtherIncome ?? 0))
            .OrderByDescending(r => r.Revenue)
            .ToList();
    }

    public async Task<IReadOnlyList<CounterSummaryRow>> GetCounterSummariesAsync(
        Guid branchId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusive = DhakaClock.DhakaDayStartUtc(to.AddDays(1));
        var shifts = await db.Shifts.AsNoTracking()
            .Where(s => s.BranchId == branchId && s.CreatedAt >= fromUtc
                                               && s.CreatedAt < toExclusive)
            .Select(s => new
            {
                Id = s.Id,
                Status = s.Status,
                CounterId = s.CounterId,
                OpenedByUserId = s.OpenedByUserId,
                s.OpenedAt,
                s.ClosedAt,
                s.ExpectedCash,
                s.ShortTotal,
                s.OverTotal,
                s.CashSales
            })
            .ToListAsync(ct);

        // With no shifts the later lookups would run on empty key lists, so an empty result is
        // returned early.
        if (shifts.Count == 0) return Array.Empty<CounterSummaryRow>();

        var shiftIds = shifts.Select(s => s.Id).ToArray();
        // Invoices are matched by shift, not by date, so every invoice on a listed shift counts
        // even if created outside the range; void invoices are left out.
        var agg = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.ShiftId != null && shiftIds.Contains(i.ShiftId!.Value)
                        && i.Status != SalesInvoiceStatus.Void)
            .GroupBy(i => i.ShiftId!.Value)
            .Select(g => new { ShiftId = g.Key, Bills = g.Count(), Sales = g.Sum(x => x.TotalAmount) })
            .ToDictionaryAsync(x => x.ShiftId, ct);
        var counterIds = shifts.Select(s => s.CounterId).Distinct().ToArray();
        var counters = await db.SalesCounters.AsNoTracking()
            .Where(c => counterIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, ct);
        var userIds = shifts.Select(s => s.OpenedByUserId).Distinct().ToArray();
        var users = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name })
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // Rows are grouped per counter; short and over totals come from the shift records, while
        // bills and sales come from the invoice aggregate.
        return shifts
            .GroupBy(s => s.CounterId)
            .Select(g =>
            {
                var shiftRows = g
                    .Select(s => new ShiftReportRow(
                        s.Id,
                        users.TryGetValue(s.OpenedByUserId, out var u) ? u : "—",
                        DhakaClock.ToDhaka(s.OpenedAt),
                        s.ClosedAt == null ? null : DhakaClock.ToDhaka(s.ClosedAt.Value),
                        s.Status,
                        agg.TryGetValue(s.Id, out var a) ? a.Bills : 0,
                        agg.TryGetValue(s.Id, out var b) ? b.Sales : 0m,
                        s.ExpectedCash,
                        s.ShortTotal,
                        s.OverTotal))
                    .ToList();
                return new CounterSummaryRow(
                    g.Key,
                    counters.TryGetValue(g.Key, out var counter) ? counter.Name : "—",
                    shiftRows.Sum(r => r.Bills),
                    shiftRows.Sum(r => r.Sales),
                    g.Sum(s => s.ShortTotal),
                    g.Sum(s => s.OverTotal),
                    shiftRows);
            })
            .OrderByDescending(r => r.Sales)
            .ToList();
    }

    public async Task<NegativeStockResultDto> GetNegativeStockAsync(CancellationToken ct)
    {
        // Only balances below zero are listed; rows whose product or warehouse no longer joins are
        // dropped by the inner joins.
        var balances = await (from b in db.StockBalances.AsNoTracking()
                              where b.QtyBase < 0
                              join p in db.Products.AsNoTracking() on b.ProductId equals p.Id
                              join w in db.Warehouses.AsNoTracking() on b.WarehouseId equals w.Id
                              select new NegativeStockRowDto(
                                  p.Name,
                                  w.Name,
                                  b.QtyBase,
                                  b.LastSoldPrice,
                                  p.SellingPrice,
                                  b.AverageCost))
            .ToListAsync(ct);
        // A missing or non-positive value falls back: last sold price falls back to the catalog
        // selling price, average cost to zero.
        decimal pick(decimal? a, decimal fallback) => (a is > 0m) ? a.Value : fallback;
        var rx = balances
            .Select(r => r with
            {
                LastSoldPrice = pick(r.LastSoldPrice, r.SellingPrice),
                AverageCost = pick(r.AverageCost, 0m)
            })
            .ToList();
        return new NegativeStockResultDto(rx.Count, rx);
    }

    public async Task<ProfitLossDto> GetProfitLossAsync(
        DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct)
    {
        // Unlike most reports here, profit and loss uses UTC midnight boundaries rather than local
        // business-day starts, so invoices near midnight can land on a different day than in the
        // other reports.
        var d0 = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var d1 = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var salesQuery = db.SalesInvoices.Where(
            x => x.CreatedAt >= d0
                && x.CreatedAt < d1
                && (x.Status == SalesInvoiceStatus.Posted || x.Status == SalesInvoiceStatus.Paid));
        // A null branch means all branches; the same filter is applied to every component query so
        // totals stay consistent.
        if (branchId is not null) salesQuery = salesQuery.Where(x => x.BranchId == branchId);
        var revenue = await salesQuery.SumAsync(x => (decimal?)x.TotalAmount, ct) ?? 0;
        // Accurate COGS from the posted SALE movements (incl. EMI product movements).
        var mvmQuery = db.StockMovements.Where(
            m => m.PostedAt >= d0 && m.PostedAt < d1
                 && (m.Type == StockMovementType.SalesInvoice || m.Type == StockMovementType.EmiSale));
        if (branchId is not null) mvmQuery = mvmQuery.Where(m => m.BranchId == branchId);
        // Cost of goods uses the absolute moved quantity times the movement's unit cost, so the
        // sign convention of sales movements does not matter.
        var cogs = await mvmQuery.SumAsync(m => (decimal?)Math.Abs(m.Quantity) * m.UnitCost, ct) ?? 0;

        // Other income from other ledger entries
        var otherIncomeQuery = db.CashLedgerEntries.Where(
            x => x.Kind == CashLedgerEntryKind.Other
                && x.Credit > x.Debit
                && x.AreaDate >= from && x.AreaDate <= to);
        if (branchId is not null) otherIncomeQuery = otherIncomeQuery.Where(x => x.BranchId == branchId);
        // Other income sums the credit side of qualifying entries, not credit minus debit as the
        // branch report does.
        var otherIncome = await otherIncomeQuery.SumAsync(x => (decimal?)x.Credit, ct) ?? 0;

        // Cost of returned goods
        var returnCostsQuery = db.Set<ReturnLineCost>()
            .Where(x => x.ReturnDate >= from && x.ReturnDate <= to);
        if (branchId is not null) returnCostsQuery = returnCostsQuery.Where(x => x.BranchId == branchId);
        var returnCosts = await returnCostsQuery.SumAsync(x => (decimal?)x.CostTotal, ct) ?? 0;
        // Expenses from the Expenses table
        var expQuery = db.Expenses.Where(
            e => e.ExpenseDate >= from && e.ExpenseDate <= to);
        if (branchId is not null) expQuery = expQuery.Where(e => e.BranchId == branchId);
        var expenses = await expQuery.SumAsync(e => (decimal?)e.Amount, ct) ?? 0;

        // The zero passed here fills the slot between expenses and other income; profit and net
        // profit are derived inside ProfitLossDto from these inputs.
        return new ProfitLossDto(from, to, revenue, cogs, expenses, 0m, otherIncome, returnCosts);
    }

    public async Task<ProfitLossTrendDto> GetProfitLossTrendAsync(
        DateOnly from, DateOnly to, Guid? branchId, string granularity, CancellationToken ct)
    {
        // Granularity is checked case-insensitively and anything other than day or month is
        // rejected before any query runs.
        if (!string.Equals(granularity, "day", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(granularity, "month", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Granularity must be 'day' or 'month'.", nameof(granularity));

        var isDaily = string.Equals(granularity, "day", StringComparison.OrdinalIgnoreCase);

        if (isDaily)
        {
            var points = new List<ProfitLossTrendPointDto>();
            // One profit-and-loss query set runs per day, so a 90-day range issues 90 rounds of
            // five aggregate queries.
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                var pl = await GetProfitLossAsync(d, d, branchId, ct);
                // Daily points carry only year and month, so several points share the same key and
                // are told apart only by their order.
                points.Add(new ProfitLossTrendPointDto(d.Year, d.Month, pl.Revenue, pl.Profit, pl.Expenses, pl.NetProfit, pl.OtherIncome));
            }
            return new ProfitLossTrendDto("day", from, to, points);
        }

        var monthlyPoints = new List<ProfitLossTrendPointDto>();
        var monthCursor = from;
        while (monthCursor <= to)
        {
            var monthEnd = new DateOnly(monthCursor.Year, monthCursor.Month, DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month));
            if (monthEnd > to) monthEnd = to;
            // Only the first month can start after its first day; later cursor values are always
            // the 1st, so each point covers a whole month clipped to the range end.
            var pl = await GetProfitLossAsync(monthCursor > from ? monthCursor : from, monthEnd, branchId, ct);
            monthlyPoints.Add(new ProfitLossTrendPointDto(
                monthCursor.Year, monthCursor.Month,
                pl.Revenue, pl.Profit, pl.Expenses, pl.NetProfit, pl.OtherIncome));
            // The cursor snaps to the first of the next month, so a range starting on the 15th
            // moves to the 1st of the following month on the second pass.
            monthCursor = new DateOnly(monthCursor.Year, monthCursor.Month, 1).AddMonths(1);
        }
        return new ProfitLossTrendDto("month", from, to, monthlyPoints);
    }

    public async Task<IReadOnlyList<ProductVariantAnalysisRow>> GetProductVariantAnalysisAsync(
        DateOnly from, DateOnly to, Guid productId, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));

        // All variants for this product with their current stock
        var variants = await db.ProductVariants
            .AsNoTracking()
            .Where(v => v.ProductId == productId)
            .Select(v => new { v.Id, v.VariantName, v.Sku, v.BarcodeValue, v.RetailPrice, v.CostPrice })
            .ToListAsync(ct);

        // Current stock balances for variants
        var balances = await db.StockBalances
            .AsNoTracking()
            .Where(b => b.ProductId == productId && b.VariantId != null)
            .GroupBy(b => b.VariantId)
            .Select(g => new { VariantId = g.Key, QtyBase = g.Sum(x => x.QtyBase) })
            .ToDictionaryAsync(x => x.VariantId!.Value, x => x.QtyBase, ct);

        // Sales aggregated for all variants in this product
        var saleAggregates = await (from l in db.SalesInvoiceLines
                                    join inv in db.SalesInvoices on l.SalesInvoiceId equals inv.Id
                                    where l.ProductId == productId
                                          && l.VariantId != null
                                          && inv.CreatedAt >= fromUtc
                                          && inv.CreatedAt < toExclusiveUtc
                                          && (inv.Status == SalesInvoiceStatus.Posted || inv.Status == SalesInvoiceStatus.Paid)
                                    group l by l.VariantId into g
                                    select new
                                    {
                                        VariantId = g.Key,
                                        Qty = g.Sum(x => x.Quantity),
                                        Revenue = g.Sum(x => x.LineTotal),
                                        Cogs = g.Sum(x => x.CostTotal)
                                    })
            .ToDictionaryAsync(x => x.VariantId, x => (Qty: x.Qty, Rev: x.Revenue, Cogs: x.Cogs), ct);

        // Return aggregates for this product's variants
        var returnAggregates = await (from m in db.StockMovements
                                      where m.Type == StockMovementType.SalesReturn
                                            && m.ProductId == productId
                                            && m.VariantId != null
                                            && m.PostedAt >= fromUtc
                                            && m.PostedAt < toExclusiveUtc
                                      group m by m.VariantId into g
                                      select new
                                      {
                                          VariantId = g.Key,
                                          ReturnQty = Math.Abs(g.Sum(x => x.Quantity)),
                                          ReturnValue = g.Sum(x => x.Quantity) * g.First().UnitCost
                                      })
            .ToDictionaryAsync(x => x.VariantId, x => (Qty: x.ReturnQty, Val: x.ReturnValue), ct);

        return variants.Select(v =>
        {
            // Variants with no stock balance, sales or returns still produce a row with zeros, so
            // every variant of the product appears.
            var stockQty = balances.TryGetValue(v.Id, out var qty) ? qty : 0;
            var sales = saleAggregates.TryGetValue(v.Id, out var s) ? s : (Qty: 0m, Rev: 0m, Cogs: 0m);
            var returns = returnAggregates.TryGetValue(v.Id, out var r) ? r : (Qty: 0m, Val: 0m);

            return new ProductVariantAnalysisRow(
                v.Id,
                v.VariantName,
                v.Sku,
                v.BarcodeValue,
                stockQty,
                sales.Qty,
                sales.Rev,
                sales.Cogs,
                v.RetailPrice,
                v.CostPrice,
                returns.Qty);
        })
        .OrderByDescending(r => r.Revenue)
        .ToList();
    }

    public async Task<IReadOnlyList<CustomerRankRow>> GetCustomerRankingsAsync(
        DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        var fromUtc = DhakaClock.DhakaDayStartUtc(from);
        var toExclusiveUtc = DhakaClock.DhakaDayStartUtc(to.AddDays(1));
        var sales = await (from inv in db.SalesInvoices
                           where inv.CreatedAt >= fromUtc
                                 && inv.CreatedAt < toExclusiveUtc
                                 && inv.PartyId != null
                                 && (inv.Status == SalesInvoiceStatus.Posted || inv.Status == SalesInvoiceStatus.Paid)
                           select new { PartyId = inv.PartyId!.Value, inv.TotalAmount })
            .ToListAsync(ct);

        // Outstanding dues from cash ledger (receivable)
        var outstanding = await db.CashLedgerEntries.AsNoTracking()
            .Where(e => e.PartyId != null && e.Kind == CashLedgerEntryKind.Other)
            .GroupBy(e => e.PartyId!.Value)
            .Select(g => new { PartyId = g.Key, Due = g.Sum(x => x.Debit - x.Credit) })
            .ToDictionaryAsync(x => x.PartyId, x => x.Due, ct);

        var ranked = sales
            .GroupBy(x => x.PartyId)
            .Select(g => new { PartyId = g.Key, Bills = g.Count(), Total = g.Sum(x => x.TotalAmount) })
            .OrderByDescending(x => x.Total)
            .Take(take)
            .ToList();

        // The party lookup is limited to the ranked parties only, so names are loaded for at most
        // take rows.
        var parties = await db.Parties
            .AsNoTracking()
            .Where(p => ranked.Select(r => r.PartyId).Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Phone })
            .ToDictionaryAsync(p => p.Id, ct);

        // Billing span from invoice dates
        var dateSpans = await (from inv in db.SalesInvoices
                               where inv.CreatedAt >= fromUtc
                                     && inv.CreatedAt < toExclusiveUtc
                                     && inv.PartyId != null
                                     && (inv.Status == SalesInvoiceStatus.Posted || inv.Status == SalesInvoiceStatus.Paid)
                               group inv by inv.PartyId!.Value into g
                               select new { PartyId = g.Key, First = g.Min(x => x.Date), Last = g.Max(x => x.Date) })
            .ToListAsync(ct);
        var spanByParty = dateSpans.ToDictionary(x => x.PartyId, x => x);

        return ranked.Select(r =>
        {
            var due = outstanding.TryGetValue(r.PartyId, out var d) ? d : 0;
            // When the party has no invoice span (not expected, since ranked parties come from the
            // same filtered invoices), the requested range stands in for first and last billing
            // dates.
            var span = spanByParty.TryGetValue(r.PartyId, out var s) ? (s.First, s.Last) : (from, to);
            return new CustomerRankRow(
                r.PartyId,
                parties.TryGetValue(r.PartyId, out var p) ? p.Name : "—",
                parties.TryGetValue(r.PartyId, out var p2) ? p2.Phone : null,
                r.Bills,
                r.Total,
                Math.Max(0m, due),
                (due - r.Total) / (decimal)Math.Max(1, (to.DayNumber - from.DayNumber) + 1) * 30,
                span.Item1,
                span.Item2);
        }).ToList();
    }
}
