using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Aggregates the figures for the home dashboard: sales &amp; purchase totals, cash and account
/// balances, stock value, low-stock counts, trends and a recent-activity trail.
/// </summary>
public sealed partial class DashboardService : IDashboardService
{
    private async Task<DashboardSummary> ComputeSummaryAsync(DashboardPeriod period, DateOnly asOf, DashboardScope scope,
        CancellationToken ct = default)
    {
        // Chart window for the cashflow/trend plots.
        var pFrom = period.From;
        var pTo = period.To;
        // A period shorter than a week is widened backwards to seven days ending at pTo. For
        // example, From = To = 10th gives a chart from the 4th to the 10th.
        var chartFrom = pTo.DayNumber - pFrom.DayNumber < 6 ? pTo.AddDays(-6) : pFrom;  // show at least 7 days
        // The gap is measured from the widened start. For example, a 90-day period plots about
        // three monthly points, while a 60-day period stays daily.
        var useMonths = pTo.DayNumber - chartFrom.DayNumber > 62;                        // >~2 months → monthly buckets

        // The ledger scans run in parallel. Every task is null when its group is hidden.
        var soldForOthers = If(scope.Sales, () => SoldForOthersAsync(asOf, ct));
        var sales = If(scope.Sales, () => ResolveSalesAsync(pFrom, pTo, ct));
        var returns = If(scope.Sales, () => Q((db, c) => SalesReturnNetAsync(db, pFrom, pTo, c), ct));
        var purchases = If(scope.Purchases, () => ResolvePurchasesAsync(pFrom, pTo, ct));
        var expenses = If(scope.Expenses, () => ResolveExpensesAsync(pFrom, pTo, ct));
        var receivables = If(scope.Receivables, () => OutstandingAsync(true, ct)); // unpaid customer balances — a live snapshot, period-independent
        var payables = If(scope.Payables, () => OutstandingAsync(false, ct));     // unpaid supplier balances — a live snapshot, period-independent
        var cash = If(scope.Cash, () => ResolveCashAsync(ct));
        var accounts = If(scope.Cash, () => GetTopAccountsAsync(ct));      // every account with its balance
        var stockValue = If(scope.StockValue, () => ResolveStockAsync(ct));
        // Branch stock valuation is computed only when the view is narrowed to a single branch.
        var canConvertStock = scope.StockValue && _branch.HasValue; // cost valuation + last purchase price are for converting stock into cash
        var branchStockValue = If(canConvertStock, () => ResolveStockAsync(ct));

        var lowStock = If(scope.Inventory, () => LowStockCountAsync(ct));           // standalone tile: any level at/below reorder

        // Items Overview: every stock level + product and variant reorder metas.
        var productStock = If(scope.Inventory, () => ProductStockRowsAsync(ct));
        var productMetas = If(scope.Inventory, () => ProductReorderMetasAsync(ct));
        var variantMetas = If(scope.Inventory, () => VariantReorderMetasAsync(ct));

        var cashflowRaw = If(scope.Cash, () => CashLedgerFlowAsync(chartFrom, pTo, ct));
        var expenseBreakdown = If(scope.Profit, () => ExpenseByNatureAsync(pFrom, pTo, true, ct));
        // This range is the calendar month before asOf, not the month before the selected period.
        // For example, asOf 15 March gives 1 to 28/29 February.
        var lastMonthExpenseBreakdown = If(scope.Profit, () =>                                 // same breakdown, previous month — for the per-category trend cells
            ExpenseByNatureAsync(new DateOnly(asOf.Year, asOf.Month, 1).AddMonths(-1),
                new DateOnly(asOf.Year, asOf.Month, 1).AddDays(-1), true, ct));
        var soldProducts = If(scope.Sales, () => TopSellingProductsAsync(pFrom, pTo, ct));

        // This is the first day of the month five months before asOf. For example, asOf in June
        // gives 1 January, so the series holds six months including the current one.
        var trendFrom = new DateOnly(asOf.Year, asOf.Month, 1).AddMonths(-5);   // start of the last 6 months
        var bothTrading = scope.Sales && scope.Purchases;
        var salesMonthly = If(bothTrading, () => MonthlyAmountsAsync(true, trendFrom, ct));
        var purchasesMonthly = If(bothTrading, () => MonthlyAmountsAsync(false, trendFrom, ct));

        var profit = If(scope.Profit, () => RunProfitAndLossAsync(pFrom, pTo, ct));
        var today = If(scope.Sales, () => DayTotalAsync(asOf, ct));
        var todayCash = If(scope.Cash, () => Q((db, c) => GetCashMovementAsync(db, asOf, c), ct));
        var todayEmi = If(scope.Sales, () => TodayEmiAsync(asOf, ct));
        var expensesToday = If(scope.Expenses, () => ResolveExpensesAsync(asOf, asOf, ct));
        var profitToday = If(scope.Profit, () => RunProfitAndLossAsync(asOf, asOf, ct));

        // Source documents behind the recent-transactions preview: the newest of each kind the
        // caller may see.
        var recentSales = If(scope.Sales, () => RecentSalesAsync(ct));
        var recentSalesReturns = If(scope.Sales, () => RecentSalesReturnsAsync(ct));
        var recentPurchases = If(scope.Purchases, () => RecentPurchasesAsync(ct));
        var recentPurchaseReturns = If(scope.Purchases, () => RecentPurchaseReturnsAsync(ct));
        var recentPayments = If(scope.Payments, () => RecentPaymentsAsync(ct));
        var recentCashbook = If(scope.Expenses, () => RecentCashbookDocsAsync(ct));

        // Any new fan-out task has to be added to this list as well. Otherwise its .Result further
        // down would wait on it synchronously.
        var metricTasks = new Task?[]
        {
            sales, returns, purchases, expenses, receivables, payables, cash, accounts, stockValue, branchStockValue,
            lowStock, productStock, productMetas, variantMetas, cashflowRaw, expenseBreakdown, lastMonthExpenseBreakdown,
            soldProducts, salesMonthly, purchasesMonthly, profit, todayEmi,
            recentSales, recentSalesReturns, recentPurchases, recentPurchaseReturns, recentPayments, recentCashbook,
            today, todayCash, expensesToday, profitToday, soldForOthers,
        };
        // Every permitted task must be finished before any .Result below is read, so that reading
        // it never blocks. Null entries for hidden groups are dropped by OfType.
        await Task.WhenAll(metricTasks.OfType<Task>());

        // Assemble the low/out-of-stock summary from the stock rows + product metas.
        int? outOfStock = null, lowItemsShown = null;
        // All three inventory tasks are started under the same scope flag, so they are either all
        // present or all null.
        if (productStock is not null && productMetas is not null && variantMetas is not null)
        {
            var stock = productStock.Result;
            // Negative quantities also count as out of stock.
            outOfStock = stock.Count(x => x.Qty <= 0);
            lowItemsShown = CountLow(productStock.Result, productMetas.Result, variantMetas.Result);
        }

        // Fold the ledger scan into per-day inward/outward totals, bucket by day or month with the
        // gaps zero-filled, then project the forecast from those buckets.
        List<CashflowPoint>? cashPoints = null, cashForecast = null;
        double? cashDailyRate = null; string? cashBasis = null;
        if (cashflowRaw is not null)
        {
            // Monthly buckets are keyed by the first day of the month. The loop below starts at
            // bucket(chartFrom), so its dates match the keys that Bucketise produced.
            Func<DateOnly, DateOnly> bucket = useMonths ? d => new(d.Year, d.Month, 1) : d => d;
            var ins = Bucketise(cashflowRaw.Result.Select(f => new DayAmount(f.Date, f.In)).ToList(), bucket);
            var outs = Bucketise(cashflowRaw.Result.Select(f => new DayAmount(f.Date, f.Out)).ToList(), bucket);
            cashPoints = [];
            // Days or months with no ledger rows still get a point with zero in and zero out, so
            // the series has no gaps.
            for (var d = bucket(chartFrom); d <= pTo;)
            {
                cashPoints.Add(new CashflowPoint(d, ins.GetValueOrDefault(d, 0m), outs.GetValueOrDefault(d, 0m), Projected: false));
                d = useMonths ? d.AddMonths(1) : d.AddDays(1);
            }
            (cashForecast, cashDailyRate, cashBasis) = ForecastCashflow(cashPoints, bucket(asOf), useMonths);
        }

        // The 6-month trend covers the current month and the five before it, regardless of the
        // selected period.
        List<TrendPoint>? trend = null;
        // Both series are fetched together or not at all, so the trend exists only when both Sales
        // and Purchases are in scope.
        if (salesMonthly is not null || purchasesMonthly is not null)
        {
            // ToDictionary throws if two rows share the same (Year, Month). A missing month reads
            // as zero below.
            var salesByMonth = salesMonthly?.Result.ToDictionary(x => (x.Year, x.Month), x => x.Amount);
            var purchasesByMonth = purchasesMonthly?.Result.ToDictionary(x => (x.Year, x.Month), x => x.Amount);
            trend = new List<TrendPoint>(6);
            // m is always the first of a month, so m <= asOf also includes the current, partial
            // month.
            for (var m = trendFrom; m <= asOf; m = m.AddMonths(1))
            {
                trend.Add(new TrendPoint(m,
                    salesByMonth is null ? 0 : salesByMonth.GetValueOrDefault((m.Year, m.Month), 0m),
                    purchasesByMonth is null ? 0 : purchasesByMonth.GetValueOrDefault((m.Year, m.Month), 0m)));
            }
        }

        // Recent-transactions preview: newest few docs across the source groups that were fetched.
        var sources = new[] { recentSales, recentSalesReturns, recentPurchases, recentPurchaseReturns, recentPayments, recentCashbook }
            .Where(t => t is not null).ToList();
        IReadOnlyList<DashboardTxn>? recent = null;
        // With no permitted source the preview stays null rather than becoming an empty list. At
        // most 10 entries are kept across all sources.
        if (sources.Count > 0)
        {
            recent = await BuildRecentAsync(sources.SelectMany(t => t!.Result), 10, ct);
        }

        // This runs after the parallel fan-out because it needs the sold-product rows first.
        IReadOnlyList<TopProduct>? topProducts = soldProducts is null ? null : await ResolveTopProductsAsync(soldProducts.Result, ct);

        // "Today" strip of money figures — only when any of its sources was fetched.
        TodaySnapshot? todaySnapshot = null;
        // The snapshot is built only if at least one of these four sources was fetched. Fields
        // whose source was hidden stay null, while fetched but empty results become 0.
        if (today is not null || todayCash is not null || expensesToday is not null || profitToday is not null)
        {
            todaySnapshot = new TodaySnapshot(
                Sales: today is null ? null : today.Result?.Amount ?? 0, SalesCount: today is null ? null : today.Result?.Count ?? 0,
                Collected: todayCash?.Result.In, PaidOut: todayCash?.Result.Out,
                Expense: expensesToday?.Result, NetProfit: profitToday?.Result);
        }

        // Balance of the shared accounts, only when the view is narrowed to a single branch.
        var sharedCash = _branch.HasValue ? accounts?.Result?.Where(a => a.Shared).Sum(a => a.Balance) : null;

        // Throughout this call, null means the group was not permitted and 0 means it was
        // permitted but found nothing.
        return new DashboardSummary(
            asOf,
            receivables is null ? null : receivables.Result ?? 0,
            payables is null ? null : payables.Result ?? 0,
            // Sales over the selected period, net of returns.
            sales is null ? null : (sales.Result ?? 0) - (returns?.Result ?? 0),
            purchases is null ? null : purchases.Result ?? 0,
            expenses?.Result,
            profit?.Result,
            cash is null ? null : cash.Result ?? 0,
            stockValue is null ? null : stockValue.Result ?? 0,
            lowItemsShown,
            cashPoints,
            recent,
            expenseBreakdown?.Result,
            topProducts,
            trend,
            lowStock?.Result,
            lastMonthExpenseBreakdown?.Result,
            accounts?.Result,
            todaySnapshot,
            null,
            pFrom, pTo, useMonths ? "month" : "day",
            cashForecast, cashDailyRate, cashBasis,
            outOfStock,
            todayEmi?.Result,
            sharedCash,
            // Cost valuation × quantity-on-hand over the selected branch.
            branchStockValue is null ? null : branchStockValue.Result ?? 0)
        {
            SoldForOthersThisMonth = soldForOthers?.Result,
        };
    }

    /// <summary>Starts a fan-out query only when its row group is permitted, otherwise contributes a
    /// null task.</summary>
    private static Task<T>? If<T>(bool included, Func<Task<T>> start) => included ? start() : null;

    /// <summary>This month's sales that were not the shop's own money: the reimbursable and
    /// consignment shares of the bills earned so far.</summary>
    private Task<decimal?> SoldForOthersAsync(DateOnly asOf, CancellationToken ct) =>
        Q((db, c) => db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(new DateOnly(asOf.Year, asOf.Month, 1), asOf))
            .SumAsync(i => (decimal?)(i.ReimbursableTotal + i.ConsignmentTotal), c), ct);

    /// <summary>What customers still owe on their bills (receivables) or what is still owed on
    /// purchases (payables), as the ageing report counts it.</summary>
    private Task<decimal?> OutstandingAsync(bool receivables, CancellationToken ct) =>
        Q((db, c) => receivables
            ? db.SalesInvoices.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(i => i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft
                    && i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.0005m)
                .SumAsync(i => (decimal?)(i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled), c)
            : db.Purchases.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(p => p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft
                    && p.GrandTotal - p.PaidAmount - p.ReturnSettled > 0.0005m)
                .SumAsync(p => (decimal?)(p.GrandTotal - p.PaidAmount - p.ReturnSettled), c), ct);

    /// <summary>On-hand per product and variant over the branch's warehouses; only active, stocked
    /// (non-service) products.</summary>
    private Task<List<ProductQty>> ProductStockRowsAsync(CancellationToken ct) =>
        Q((db, c) => db.StockBalances.AsNoTracking()
            .Where(x => (_branch == null || db.Warehouses.Any(w => w.Id == x.WarehouseId && w.BranchId == _branch))
                && db.Products.Any(p => p.Id == x.ProductId && p.IsActive && !p.IsService)
                && (x.VariantId == null || db.ProductVariants.Any(v => v.Id == x.VariantId && v.IsActive)))
            .GroupBy(x => new { x.ProductId, x.VariantId })
            .Select(g => new ProductQty(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.QtyBase)))
            .ToListAsync(c), ct);

    private Task<List<ProductReorder>> ProductReorderMetasAsync(CancellationToken ct) =>
        Q((db, c) => db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsService)
            .Select(p => new ProductReorder(p.Id, p.ReorderLevel))
            .ToListAsync(c), ct);

    /// <summary>Only variants with a level of their own; the rest inherit the product's.</summary>
    private Task<List<VariantReorder>> VariantReorderMetasAsync(CancellationToken ct) =>
        Q((db, c) => db.ProductVariants.AsNoTracking()
            .Where(v => v.IsActive && v.ReorderLevelOverride != null)
            .Select(v => new VariantReorder(v.Id, v.ReorderLevelOverride!.Value))
            .ToListAsync(c), ct);

    /// <summary>Stocked items at or below their reorder level, out-of-stock ones included.</summary>
    private async Task<int?> LowStockCountAsync(CancellationToken ct)
    {
        var stock = await ProductStockRowsAsync(ct);
        var productLevel = (await ProductReorderMetasAsync(ct)).ToDictionary(p => p.Id, p => p.ReorderLevel);
        var variantLevel = (await VariantReorderMetasAsync(ct)).ToDictionary(v => v.VariantId, v => v.ReorderLevel);
        return stock.Count(x =>
        {
            var lvl = x.VariantId is { } v && variantLevel.TryGetValue(v, out var own)
                ? own
                : productLevel.GetValueOrDefault(x.ProductId, 0m);
            return lvl > 0 && x.Qty <= lvl;
        });
    }

    /// <summary>Month-by-month totals from <paramref name="from"/>: sales by the month they were
    /// earned, purchases by their bill date.</summary>
    private Task<List<MonthAmount>> MonthlyAmountsAsync(bool sales, DateOnly from, CancellationToken ct) =>
        Q((db, c) => sales
            ? db.SalesInvoices.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(SalesEarned.Between(from, DateOnly.MaxValue))
                .GroupBy(i => new { Year = (i.DeliveredOn ?? i.Date).Year, Month = (i.DeliveredOn ?? i.Date).Month })
                .Select(g => new MonthAmount(g.Key.Year, g.Key.Month, g.Sum(x => x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal)))
                .ToListAsync(c)
            : db.Purchases.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(p => p.Date >= from && p.Status != DocumentStatus.Cancelled)
                .GroupBy(p => new { p.Date.Year, p.Date.Month })
                .Select(g => new MonthAmount(g.Key.Year, g.Key.Month, g.Sum(x => x.GrandTotal)))
                .ToListAsync(c), ct);

    /// <summary>The day's earned bills: the shop's own share and how many.</summary>
    private Task<DayTotal?> DayTotalAsync(DateOnly day, CancellationToken ct) =>
        QSafe<DayTotal?>((db, c) => db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(day, day))
            .GroupBy(i => 1)
            .Select(g => new DayTotal(g.Sum(x => x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal), g.Count()))
            .SingleOrDefaultAsync(c), null, "todaySales", ct);

    private Task<EmiSummaryDto> TodayEmiAsync(DateOnly asOf, CancellationToken ct) =>
        QSafe(async (db, c) => EmiLedger.Summarize(await EmiLedger.LoadAsync(db, _branch, asOf, true, c), asOf),
            new EmiSummaryDto(0, 0m, 0m, 0, 0m), "emi", ct);
}
