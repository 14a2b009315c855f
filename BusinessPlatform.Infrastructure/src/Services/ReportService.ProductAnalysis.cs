using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ProductAnalysisDto?> ProductAnalysisAsync(
        Guid productId, int months, CancellationToken ct)
    {
        // Requests outside 3..12 months are pulled into range rather than rejected.
        months = Math.Clamp(months, 3, 12);

        // Core product — included so the frontend can resolve unit /
        // category / brand display names without extra fetches.
        var p = await _db.Products.AsNoTracking().FirstOrDefaultAsync(
            x => x.Id == productId, ct);
        // Returning null means the product does not exist. Every later query assumes p is set.
        if (p is null) return null;

        // Display names — looked up directly rather than through
        // navigations.
        string? categoryName = await _db.Categories.AsNoTracking()
            .Where(c => c.Id == p.CategoryId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct);

        string? brandName = null;
        if (p.BrandId != null)
            brandName = await _db.Brands.AsNoTracking()
                .Where(b => b.Id == p.BrandId.Value)
                .Select(b => b.Name)
                .FirstOrDefaultAsync(ct);

        var unit = await _db.Units.AsNoTracking()
            .Where(u => u.Id == p.BaseUnitId)
            .Select(u => u.Symbol)
            .FirstOrDefaultAsync(ct);

        string? secondaryUnit = null;
        // A secondary unit is only reported when its factor is above 1. The DTO also reports
        // factor 0 whenever secondaryUnit is null.
        if (p.SecondaryUnitId != null && p.SecondaryUnitFactor > 1m)
            secondaryUnit = await _db.Units.AsNoTracking()
                .Where(u => u.Id == p.SecondaryUnitId.Value)
                .Select(u => u.Symbol)
                .FirstOrDefaultAsync(ct);

        // Pack units — extra packaging levels beyond the base unit.
        // Base-unit rows are excluded (that unit lives on the product
        // itself). ConversionToBase > 1 is the sanity guard: a pack
        // always means "more of the base unit".
        var packUnits = await (
            from pu in _db.ProductUnits.AsNoTracking()
            join un in _db.Units.AsNoTracking() on pu.UnitId equals un.Id
            where pu.ProductId == p.Id
                  && !pu.IsBaseUnit
                  && pu.ConversionToBase > 1m
            orderby pu.ConversionToBase
            select new PackUnitDto(
                pu.UnitId,
                un.Symbol,
                pu.ConversionToBase,
                pu.SalePrice)
        ).ToListAsync(ct);

        // Stock movements, grouped by type. Purchases, sales and their
        // returns are taken from the document lines below; opening stock
        // and the remaining movement types feed the opening and
        // adjustment figures.
        var byType = await _db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId)
            .GroupBy(m => m.MovementType)
            .Select(g => new { Type = g.Key, Qty = g.Sum(x => x.QtyBaseDelta) })
            .ToListAsync(ct);

        // Movement types with no rows are absent from the dictionary, and GetValueOrDefault reads
        // them as 0.
        var mix = byType.ToDictionary(x => x.Type, x => x.Qty);
        decimal opening = mix.GetValueOrDefault(StockMovementType.OpeningStock);
        // Signs come from QtyBaseDelta, so outgoing types already subtract. Purchase and sale
        // movement types are left out here because those figures come from document lines.
        decimal adjust = mix.GetValueOrDefault(StockMovementType.AdjustmentIn)
                       + mix.GetValueOrDefault(StockMovementType.AdjustmentOut)
                       + mix.GetValueOrDefault(StockMovementType.TransferOut)
                       + mix.GetValueOrDefault(StockMovementType.TransferIn)
                       + mix.GetValueOrDefault(StockMovementType.ShortfallSettle)
                       + mix.GetValueOrDefault(StockMovementType.ProductionMade)
                       + mix.GetValueOrDefault(StockMovementType.ProductionUsed)
                       + mix.GetValueOrDefault(StockMovementType.ProductionMadeUndone)
                       + mix.GetValueOrDefault(StockMovementType.ProductionUsedUndone);

        // Opening stock keyed in as an adjustment posts adjustment movements
        // for this SKU — move those legs out of the adjustments and into the
        // opening figure.
        var conversionDelta = await _db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId
                     && (m.MovementType == StockMovementType.AdjustmentIn
                         || m.MovementType == StockMovementType.AdjustmentOut)
                     && _db.StockAdjustments.Any(a => a.Id == m.SourceDocumentId
                         && a.Reason == AdjustmentReason.Opening))
            .SumAsync(m => (decimal?)m.QtyBaseDelta, ct) ?? 0m;
        // The same quantity moves from adjust to opening, so opening + adjust stays equal to the
        // sum of those movement rows.
        opening += conversionDelta;
        adjust -= conversionDelta;

        // Current stock per variant (null for a standard product).
        var balances = await _db.StockBalances.AsNoTracking()
            .Where(s => s.ProductId == productId)
            .Select(s => new { s.VariantId, s.QtyBase, s.MovingAvgCost })
            .ToListAsync(ct);

        decimal stockOnHand = balances.Sum(b => b.QtyBase);
        // Valued per balance row at that row's moving average cost, not at one product-wide cost.
        decimal stockValue = balances.Sum(b => b.QtyBase * b.MovingAvgCost);
        var stockByVariant = balances
            .GroupBy(b => b.VariantId ?? Guid.Empty)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyBase));

        // Sales lines (COGS locked at commit) — cancelled bills and
        // consignment-lot lines left out.
        var sales = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ProductId == productId
                     && l.SalesInvoice.Status != DocumentStatus.Cancelled
                     && l.ConsignmentLotId == null)
            .Select(l => new
            {
                l.VariantId,
                l.QtyBase,
                l.LineTotal,
                l.CogsAmount,
                SalesInvoiceId = (Guid?)l.SalesInvoiceId,
                l.SalesInvoice.Date,
                l.SalesInvoice.PartyId,
            })
            .ToListAsync(ct);

        // Purchase lines — qty only.
        var purchases = await _db.PurchaseLines.AsNoTracking()
            .Where(l => l.ProductId == productId
                     && l.Purchase.Status != DocumentStatus.Cancelled)
            .Select(l => new
            {
                l.VariantId,
                l.QtyBase,
            })
            .ToListAsync(ct);

        // Sales returns enter as negated lines, so every total below
        // nets them out.
        var salesReturns = await (
            from l in _db.SalesReturnLines.AsNoTracking()
            where l.ProductId == productId
                  && l.SalesReturn.Status != DocumentStatus.Cancelled
            select new
            {
                // Negated so that returns subtract in every sum below. A return line therefore has
                // QtyBase < 0, which the qty splits rely on.
                l.VariantId,
                QtyBase = -l.QtyBase,
                LineTotal = -l.LineTotal,
                CogsAmount = -l.CogsAmount,
                SalesInvoiceId = (Guid?)null,
                Date = l.SalesReturn.Date,
                PartyId = l.SalesReturn.PartyId,
            }
        ).ToListAsync(ct);

        // Both anonymous types have identical member names, types and order, which lets Concat
        // combine them. Changing one projection without the other breaks this.
        var salesAll = sales.Concat(salesReturns).ToList();

        var purchaseReturns = await _db.PurchaseReturnLines.AsNoTracking()
            .Where(l => l.ProductId == productId
                     && l.PurchaseReturn.Status != DocumentStatus.Cancelled)
            .Select(l => new
            {
                l.VariantId,
                QtyBase = -l.QtyBase,
            })
            .ToListAsync(ct);

        // Sold and returned are split by sign rather than by source. A sales line with negative
        // qty would therefore count as a return.
        decimal qtySold = salesAll.Where(x => x.QtyBase > 0m).Sum(x => x.QtyBase);
        decimal qtySalesReturned = -salesAll.Where(x => x.QtyBase < 0m).Sum(x => x.QtyBase);
        decimal revenue = salesAll.Sum(x => x.LineTotal);
        decimal cogs = salesAll.Sum(x => x.CogsAmount);

        decimal qtyPurchased = purchases.Sum(x => x.QtyBase);
        // Purchase return quantities were negated in the projection, so negating again gives a
        // positive returned quantity.
        decimal qtyPurchaseReturned = -purchaseReturns.Sum(x => x.QtyBase);

        // Profit = revenue − cogs; returns carry negated cogs, so they
        // net out exactly like revenue and qty.
        decimal grossProfit = revenue - cogs;

        // Distinct invoices; return lines carry no invoice id.
        int invoiceCount = salesAll
            .Where(l => l.SalesInvoiceId.HasValue)
            .Select(l => l.SalesInvoiceId!.Value)
            .Distinct()
            .Count();
        // Only positive lines count, so first and last sale dates ignore return dates.
        var soldDates = salesAll
            .Where(l => l.QtyBase > 0)
            .Select(l => l.Date)
            .ToList();
        DateOnly? firstSold = soldDates.Count > 0
            ? soldDates.Min()
            : null;
        DateOnly? lastSold = soldDates.Count > 0
            ? soldDates.Max()
            : null;
        // today is the business day from BusinessClock, not the server clock. All day-based
        // windows below count from it.
        DateOnly today = (await BusinessClock.TodayAsync(_db, ct)).Item1;

        // Monthly series — last N months, zero-filled, counted back from
        // the business day.
        var months0 = Enumerable.Range(0, months)
            .Select(i => EarliestMonth(today, months - 1 - i))
            .ToList();
        // Keyed by the first of the month to match the keys built in months0. Returns net into the
        // month of the return, not the original sale.
        var netByMonth = salesAll
            .GroupBy(x => new DateOnly(x.Date.Year, x.Date.Month, 1))
            .ToDictionary(g => g.Key, g => new
            {
                Qty = g.Sum(x => x.QtyBase),
                Amt = g.Sum(x => x.LineTotal),
            });
        // Months with no activity show 0. A key format like 2024-03 sorts correctly as text.
        var monthly = months0.Select(
            m => new ProductMonthPoint(
                $"{m.Year:D4}-{m.Month:D2}",
                netByMonth.TryGetValue(m, out var v) ? v.Qty : 0m,
                netByMonth.TryGetValue(m, out v) ? v.Amt : 0m
            )).ToList();

        // Variants table — every non-deleted variant of this item;
        // sales without a variant are appended as a Standard row.
        var variantDefinitions = await _db.ProductVariants
            .AsNoTracking()
            .Where(v => v.ProductId == productId && !v.IsDeleted)
            .Select(v => new
            {
                v.Id,
                v.VariantName,
                v.Sku,
                v.IsActive,
                v.PriceOverride,
                v.MrpOverride,
            })
            .ToListAsync(ct);

        var soldByVariant = salesAll
            .GroupBy(x => x.VariantId ?? Guid.Empty)
            .ToDictionary(
                g => g.Key,
                g => new { Qty = g.Sum(x => x.QtyBase), Rev = g.Sum(x => x.LineTotal) });

        // Keep variant rows stable: highest revenue first.
        var variantRows = variantDefinitions
            .Select(v => new ProductVariantAnalysisRow(
                v.Id,
                v.VariantName,
                v.Sku,
                soldByVariant.TryGetValue(v.Id, out var sold) ? sold.Qty : 0m,
                soldByVariant.TryGetValue(v.Id, out sold) ? sold.Rev : 0m,
                stockByVariant.TryGetValue(v.Id, out var qty) ? qty : 0m,
                v.PriceOverride ?? p.SalePrice,
                v.MrpOverride ?? p.MrpPrice,
                v.IsActive))
            .OrderByDescending(r => r.Revenue)
            .ToList();

        // The Standard row is added after sorting, so it always sits last regardless of its
        // revenue. It is skipped when its net qty and revenue are both zero.
        if (soldByVariant.TryGetValue(Guid.Empty, out var standard)
            && (standard.Qty != 0m || standard.Rev != 0m))
        {
            variantRows.Add(new ProductVariantAnalysisRow(
                null,
                "Standard",
                p.Sku,
                standard.Qty,
                standard.Rev,
                stockByVariant.TryGetValue(Guid.Empty, out var standardQty) ? standardQty : 0m,
                p.SalePrice,
                p.MrpPrice,
                true));
        }

        // Combo relationships. For a virtual product, "comboBuilds" is
        // its own makeup. For any product, "usedInCombos" is the set of
        // virtual products built from it — lets a viewer see at a glance
        // whether editing this item would ripple into something else.
        var combosUsed = await (
            from c in _db.ComboComponents.AsNoTracking()
            where c.ComponentProductId == productId
            join cp in _db.Products.AsNoTracking() on c.ComboProductId equals cp.Id
            select new ProductComboUsageRow(cp.Id, cp.Name, c.Qty)
        ).ToListAsync(ct);

        List<ProductComboUsageRow> combosBuilt;
        // Only virtual products have their own makeup loaded; every other kind gets an empty list.
        if (p.Kind == ProductKind.Combo)
        {
            combosBuilt = await (
                from c in _db.ComboComponents.AsNoTracking()
                where c.ComboProductId == productId
                join cp in _db.Products.AsNoTracking() on c.ComponentProductId equals cp.Id
                select new ProductComboUsageRow(cp.Id, cp.Name, c.Qty)
            ).ToListAsync(ct);
        }
        else
        {
            combosBuilt = new List<ProductComboUsageRow>();
        }

        // Party names by id.
        var partyNames = await _db.Parties.AsNoTracking()
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // Top buyers (by qty).
        var topBuyers = salesAll
            .Where(x => x.QtyBase > 0)
            .GroupBy(x => x.PartyId)
            .Select(g => new
            {
                PartyId = g.Key,
                Qty = g.Sum(x => x.QtyBase),
                Amt = g.Sum(x => x.LineTotal),
            })
            .OrderByDescending(g => g.Qty)
            .Take(5)
            .Select(g => new ProductTopBuyerRow(
                g.PartyId,
                partyNames.TryGetValue(g.PartyId, out var pn) ? pn : "—",
                g.Qty,
                g.Amt))
            .ToList();

        // Demand forecast — weighted recent velocity + seasonality.
        // Exponentially recency-weighted average over the last 4 months
        // (0.6^(age from newest: 3,2,1,0)), NOT a naïve simple average —
        // recent months carry the most weight. Deliberately a
        // lightweight analytical estimate, not a real ML model: no hooks
        // exist for promotions/holidays/supplier lead times, so forcing
        // one here would be dishonest about what the data can support.
        var recentMonths = monthly
            .Where((_, i) => i >= monthly.Count - 4)
            .TakeLast(4)
            .ToList();
        decimal forecastQty;
        // Trend confidence saturates at 4 months of data — the full
        // window. String codes, translated only at the presentation layer.
        double confidencePct;
        string confidenceKey;
        // Fewer than two months gives no spread to measure. Because months is clamped to at least
        // 3, the window normally holds 4 or 3 points.
        if (recentMonths.Count < 2)
        {
            forecastQty = 0m;
            confidencePct = 0d;
            confidenceKey = "insufficient";
        }
        else
        {
            int n = recentMonths.Count;
            // Weight i is 0.6^(n-1-i), so the newest month (i = n-1) gets 1 and each older month
            // gets 0.6 times the weight of the month after it.
            var weights = Enumerable.Range(0, n)
                .Select(i => Math.Pow(0.6, n - 1 - i))
                .ToList();
            double weightSum = weights.Sum();
            double wmaX100 = recentMonths.Select((m, i) => (double)m.Qty * weights[i]).Sum();
            // Example with monthly qty 10, 20, 30, 40 (oldest first): the weights are 0.216, 0.36,
            // 0.6 and 1, summing to 2.176. The weighted sum is 67.36, so the forecast is about
            // 30.96 per month.
            forecastQty = (decimal)wmaX100 / (decimal)weightSum;
            forecastQty = Math.Max(0m, Math.Round(forecastQty, 2));

            // Consistency → confidence: more confident (higher) when
            // monthly qty barely varies. Coefficient of variation over
            // the same window.
            double mean = (double)recentMonths.Average(m => m.Qty);
            // A non-positive mean means the window netted to zero or below (returns outweighed
            // sales). The cv is forced to 0 rather than dividing by it.
            double cv = mean <= 0d
                ? 0d
                : Math.Sqrt(recentMonths.Average(m => Math.Pow((double)m.Qty - mean, 2))) / mean;
            // Clamped to 0..99. A cv of 1 or more yields 0, and perfectly flat months give 99,
            // never 100.
            confidencePct = Math.Max(0d, Math.Min(99d, 100d * (1d - cv)));
            confidenceKey = n >= 4 ? "trend" : "trend-short";
        }

        // A month is treated as 30 days. A forecast of 30 gives 1 per day, so 45 on hand lasts 45
        // days.
        decimal dailyRate = forecastQty > 0m ? forecastQty / 30m : 0m;
        // This is 0 when there is no demand or no stock, so 0 means "no estimate" rather than "out
        // today". The insights below only act on positive values.
        int daysUntilStockout = dailyRate > 0m && stockOnHand > 0m
            ? (int)Math.Floor(stockOnHand / dailyRate)
            : 0;
        // Covers one forecast month minus what is on hand, rounded up to whole base units and
        // never negative.
        decimal suggestedReorderQty = dailyRate <= 0m
            ? 0m
            : Math.Max(0m, Math.Ceiling(forecastQty - stockOnHand));

        var forecast = new ProductDemandForecast(
            forecastQty,
            daysUntilStockout,
            suggestedReorderQty,
            confidenceKey,
            Math.Round(confidencePct, 1));

        // Conditional insights — never a template of empty cards.
        var insights = new List<ProductAnalysisInsight>();

        if (stockOnHand <= 0m)
        {
            // A stockout is only flagged if net sales are positive and the last sale was within 60
            // days. Out-of-stock items with no recent sales stay silent.
            if (salesAll.Sum(x => x.QtyBase) > 0m
                && lastSold is DateOnly msLast
                && msLast >= today.AddDays(-60))
                insights.Add(new ProductAnalysisInsight(
                    "stockout",
                    "warn",
                    new Dictionary<string, string> { ["name"] = p.Name }));
        }

        if (stockOnHand > 0m)
        {
            // Strictly >90 days since the last sale.
            bool deadStock = lastSold is null
                || lastSold.Value < today.AddDays(-90);
            if (deadStock)
                insights.Add(new ProductAnalysisInsight(
                    "dead_stock",
                    "warn",
                    new Dictionary<string, string>
                    {
                        ["days"] = lastSold is null
                            ? "never"
                            : (today.DayNumber - lastSold.Value.DayNumber)
                            .ToString(),
                        ["stock"] = stockOnHand.ToString("0.##"),
                    }));
        }

        // Flagged when the projected stockout is between 1 and 13 days away.
        if (daysUntilStockout > 0 && daysUntilStockout < 14
            && stockOnHand > 0m)
            insights.Add(new ProductAnalysisInsight(
                "fast_mover",
                "good",
                new Dictionary<string, string>
                {
                    ["days"] = daysUntilStockout.ToString(),
                }));

        // This is only reachable with positive stock and demand, since daysUntilStockout is
        // otherwise 0.
        if (daysUntilStockout > 180)
            insights.Add(new ProductAnalysisInsight(
                "overstock",
                "info",
                new Dictionary<string, string>
                {
                    ["days"] = daysUntilStockout.ToString(),
                    ["value"] = stockValue.ToString("0.##"),
                }));

        // The revenue > 0 guard already excludes zero, so the inner zero check never triggers
        // here.
        if (revenue > 0m && grossProfit < 0m)
            insights.Add(new ProductAnalysisInsight(
                "negative_margin",
                "warn",
                new Dictionary<string, string>
                {
                    ["margin"] = (revenue == 0m
                        ? 0m
                        : (grossProfit / revenue * 100m)).ToString("0.0"),
                }));

        // The invoiceCount >= 3 guard keeps a product with one or two bills from always showing a
        // single-buyer warning. The share is of net revenue, including returns.
        if (topBuyers.Count > 0 && revenue > 0m && invoiceCount >= 3
            && (double)(topBuyers[0].Amount / revenue) > 0.60)
        {
            var top = topBuyers[0];
            insights.Add(new ProductAnalysisInsight(
                "single_buyer_risk",
                "info",
                new Dictionary<string, string>
                {
                    ["buyer"] = top.Party,
                    ["share"] =
                        ((double)(top.Amount / revenue) * 100).ToString("0.0"),
                }));
        }

        // This is based on the first positive sale date; a first sale within the last 30 days
        // counts as new.
        if (firstSold is DateOnly ms0 && ms0 >= today.AddDays(-30))
            insights.Add(new ProductAnalysisInsight(
                "new_product",
                "good",
                new Dictionary<string, string>
                {
                    ["bills"] = invoiceCount.ToString(),
                }));

        return new ProductAnalysisDto(
            p.Id,
            p.Name,
            p.Sku,
            categoryName,
            brandName,
            unit,
            p.SalePrice,
            p.ReorderLevel,
            p.HasVariants,
            p.Kind == ProductKind.Combo,
            p.IsService,
            p.ImageUrl,
            opening,
            qtyPurchased,
            qtyPurchaseReturned,
            qtySold,
            qtySalesReturned,
            adjust,
            stockOnHand,
            stockValue,
            revenue,
            cogs,
            grossProfit,
            revenue == 0m
                ? 0m
                : Math.Round(grossProfit / revenue * 100m, 2),
            invoiceCount,
            firstSold,
            lastSold,
            monthly,
            variantRows,
            combosUsed,
            combosBuilt,
            topBuyers,
            forecast,
            insights,
            string.IsNullOrWhiteSpace(p.Location) ? null : p.Location.Trim(),
            secondaryUnit,
            secondaryUnit == null ? 0m : p.SecondaryUnitFactor,
            packUnits);
    }

    /// <summary>The first day of the month <paramref name="back"/> months before <paramref name="day"/>'s.</summary>
    private static DateOnly EarliestMonth(DateOnly day, int back) => new DateOnly(day.Year, day.Month, 1).AddMonths(-back);
}
