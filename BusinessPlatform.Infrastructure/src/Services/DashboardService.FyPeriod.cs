/*
 * Builds the dashboard snapshot for one date and an optional branch. It runs a series of awaited
 * queries, one after another, through the Q and QSafe helpers. Each query reads the `_branch`
 * field and is limited to that branch when the field is set. The results cover the profit-and-loss
 * figures for the year from FyPeriod, today's sales, expenses, purchases and profit, EMI figures,
 * a 12-month sales and purchase trend, recent source documents, flagged stock parts and today's
 * deletions. They are all packed into one DashboardDto.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Services.Branching;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    public async Task<DashboardDto> GetAsync(Guid? branchId, DateOnly asOf, CancellationToken ct = default)
    {
        // FyPeriod supplies the year fy, and pFrom/pTo then span that whole calendar year, 1
        // January to 31 December.
        var (fm, fy) = FyPeriod(asOf);

        var pFrom = new DateOnly(fy, 1, 1); var pTo = new DateOnly(fy, 12, 31);
        // For example, asOf 2024-05-20 gives trendFrom 2023-06-01. The window starts on the first
        // of the month, so the oldest month is complete.
        var trendFrom = new DateOnly(asOf.Year, asOf.Month, 1).AddMonths(-11);    // 12-month window ending with the viewed month

        // Despite its name, this holds the profit-and-loss result for the full year pFrom..pTo,
        // not a purchase total.
        var purchase       = await RunProfitAndLossAsync(pFrom, pTo, ct);
        var tradingCash    = await TradingCashAsync(asOf, ct);
        // Grouping on the constant 1 folds every matching invoice into a single row with the net
        // sum and count. When there are no invoices, SingleOrDefault yields null, which is why the
        // fallback here is null too. Net means GrandTotal minus the reimbursable and consignment
        // parts.
        var today          = await QSafe<DayTotal?>((db, c) => db.SalesInvoices.AsNoTracking()
                                .Where(x => _branch == null || x.BranchId == _branch)
                                .Where(SalesEarned.Between(asOf, asOf))
                                .GroupBy(i => 1)
                                .Select(g => new DayTotal(g.Sum(x => x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal), g.Count()))
                                .SingleOrDefaultAsync(c), null, "todaySales", ct);
        var emi = await QSafe(async (db, c) => EmiLedger.Summarize(await EmiLedger.LoadAsync(db, _branch, asOf, true, c), asOf),
                              new EmiSummaryDto(0, 0m, 0m, 0, 0m), "emi", ct);
        var todayExpenses  = await QSafe(async (db, c) => await db.Expenses.AsNoTracking()
                                .Where(x => _branch == null || x.BranchId == _branch)
                                .Where(x => x.Date == asOf && !x.IsDeleted)
                                .SumAsync(x => x.Amount, c), 0m, "todayExpense", ct);
        // The same profit-and-loss call as the yearly one, narrowed to the single day asOf.
        var todayProfit    = await RunProfitAndLossAsync(asOf, asOf, ct);
        var todayPurchases = await QSafe<DayTotal?>(async (db, c) => await db.Purchases.AsNoTracking()
                                .Where(x => _branch == null || x.BranchId == _branch)
                                .Where(p => p.Date == asOf && p.Status != PurchaseStatus.Cancelled)
                                .GroupBy(i => 1).Select(g => new DayTotal(g.Sum(x => x.GrandTotal), g.Count())).SingleOrDefaultAsync(c), null, "todayPurchase", ct);
        // Each invoice is bucketed by its delivery month, or by its invoice month when DeliveredOn
        // is null. Months with no sales return no row at all rather than a zero.
        var trendSales     = await QSafe((db, c) => db.SalesInvoices.AsNoTracking()
                                .Where(x => _branch == null || x.BranchId == _branch)
                                .Where(SalesEarned.Between(trendFrom, asOf))
                                .GroupBy(i => new { Year = (i.DeliveredOn ?? i.Date).Year, Month = (i.DeliveredOn ?? i.Date).Month })
                                .Select(g => new MonthAmount(g.Key.Year, g.Key.Month, g.Sum(x => x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal)))
                                .ToListAsync(c), new List<MonthAmount>(), "trendSales", ct);
        var trendPurchases = await QSafe((db, c) => db.Purchases.AsNoTracking()
                                .Where(x => _branch == null || x.BranchId == _branch)
                                .Where(p => p.Date >= trendFrom && p.Date <= asOf && p.Status != PurchaseStatus.Cancelled)
                                .GroupBy(p => new { p.Date.Year, p.Date.Month })
                                .Select(g => new MonthAmount(g.Key.Year, g.Key.Month, g.Sum(x => x.GrandTotal)))
                                .ToListAsync(c), new List<MonthAmount>(), "trendPurchase", ct);
        // Every non-cancelled purchase and live trade-in for the branch is loaded. Add then keeps
        // only those dated inside pFrom..pTo, so the year filter runs in memory rather than in the
        // query.
        var source         = await Q<List<SrcDoc>>(async (db, c) =>
        {
            var docs = new List<SrcDoc>();
            void Add(DateOnly d, string k, string ed, Guid id) { if (d >= pFrom && d <= pTo) docs.Add(new(k, ed, id)); }
            foreach (var p in await db.Purchases.AsNoTracking().Where(x => _branch == null || x.BranchId == _branch).Where(p => p.Status != PurchaseStatus.Cancelled)
                .Select(p => new { p.Id, p.Date }).ToListAsync(c)) Add(p.Date, "Purchase", "purchases", p.Id);
            foreach (var p in await db.TradeInPurchases.AsNoTracking().Where(x => _branch == null || x.BranchId == _branch).Where(p => !p.IsDeleted)
                .Select(p => new { p.Id, p.Date }).ToListAsync(c)) Add(p.Date, "Purchase", "trade-in", p.Id);
            // Both purchases and trade-ins carry Kind "Purchase", so both are looked up in this
            // one valuation call.
            var valueOf = await PurchaseTotals.ValuesAsync(db, docs.Where(d => d.Kind == "Purchase").Select(d => d.Id), c);
            var sales = await db.SalesInvoices.AsNoTracking().Where(x => _branch == null || x.BranchId == _branch).Where(SalesEarned.Between(pFrom, pTo)).OrderByDescending(s => s.Date).Take(6)
                .Select(s => new { s.Id, Ref = s.SaleNumber ?? s.InvoiceNo, Amt = s.GrandTotal - s.ReimbursableTotal - s.ConsignmentTotal }).ToListAsync(c);
            var exps = await db.Expenses.AsNoTracking().Where(x => _branch == null || x.BranchId == _branch).Where(e => !e.IsDeleted).OrderByDescending(e => e.Date).Take(6)
                .Select(e => new { e.Id, Ref = e.ExpenseNumber, e.Amount }).ToListAsync(c);
            // A purchase with no valuation sorts as if worth 1. For example, values 500, 200 and
            // one unpriced document order as 500, 200, unpriced. Only the top 8 survive.
            docs = [.. docs.Select(d => d.Kind == "Purchase" && valueOf.TryGetValue(d.Id, out var v) ? d with { Value = v } : d)
                           .OrderByDescending(d => d.Value ?? 1).ThenByDescending(d => d.Ref).Take(8)];
            // Up to 6 of the newest invoices in the year and up to 6 of the newest expenses are
            // added, each already carrying its amount.
            foreach (var s in sales) docs.Add(new SrcDoc("Sale", s.Ref, "sales", s.Id, s.Amt));
            foreach (var e in exps)  docs.Add(new SrcDoc("Expense", e.Ref ?? "Expense", "expenses", e.Id, e.Amount));
            // Sorting descending on `Value == null` puts unvalued documents first. Valued ones
            // follow, largest first, with ties ordered by Editor. The list is cut to 8 again after
            // merging.
            return [.. docs.OrderByDescending(d => d.Value == null).ThenByDescending(d => d.Value ?? 0L).ThenBy(d => d.Editor).Take(8)];
        }, ct);
        var lowStock       = await Q(async (db, c) =>
        {
            // Only parts with a positive AlertQty, IsAlert set and not deleted qualify. At most 8
            // names are returned, in no defined order.
            var q = db.Parts.AsNoTracking().Where(p => p.AlertQty > 0 && p.IsAlert && !p.IsDeleted);
            if (_branch != null) q = q.Where(p => p.BranchId == _branch);
            // Restrict to the Branch Stock ledger — parts of other ledgers share AlertQty but
            // live in a different ledger and would otherwise appear in either lists.
            var names = await q.Where(p => p.Categories.Any(c => c.Name == BranchInventory.BranchStockCategory))
                               .Select(p => p.Name).Take(8).ToListAsync(c);
            return names.ToList();
        }, ct);

        // Today's DELETED activity, grouped by who deleted (AppUser.Id stored on each row). Matches the Today panel's branch scope.
        var todayDeleted   = await Q(async (db, c) =>
        {
            var q = db.DeletionLogs.AsNoTracking().Where(l => l.DeletedOn == asOf);
            if (_branch != null) q = q.Where(l => l.BranchId == _branch);
            var logs = await q.ToListAsync(c);
            if (logs.Count == 0) return new List<DeletedByUser>();
            // Blank user ids are dropped, so the user lookup is skipped entirely when every log
            // lacks a deleter.
            var ids = logs.Select(l => l.DeletedByUserId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            var names = ids.Count == 0 ? new() : (await db.Users.AsNoTracking().Where(u => ids.Contains(u.Id)).Select(u => new { u.Id, u.DisplayName }).ToListAsync(c)).ToDictionary(x => x.Id, x => x.DisplayName);
            // Falls back to the raw id when no user or no display name is found. A null id stays
            // null.
            string Resolve(string id) => id != null && names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : id;
            // Each deleter gets a total count and amount plus a per-entity breakdown ordered by
            // count. Deleters are ranked by count, then amount, then name.
            return logs.GroupBy(l => l.DeletedByUserId).Select(g => new DeletedByUser(
                Resolve(g.Key), g.Key, g.Count(), g.Sum(l => l.Amount),
                [.. g.GroupBy(l => l.Entity).Select(eg => new DeletedByKind(eg.Key, eg.Count(), eg.Sum(l => l.Amount))).OrderByDescending(k => k.Count).ThenBy(k => k.Kind)])
            ).OrderByDescending(u => u.Count).ThenByDescending(u => u.Amount).ThenBy(u => u.Name).ToList();
        }, ct);

        // The nullable day totals become zero totals here, so the DTO never carries null for
        // today's sales or purchases.
        return new DashboardDto(fm, fy, purchase, tradingCash, today ?? new DayTotal(0m, 0), emi, todayExpenses, todayProfit, todayPurchases ?? new DayTotal(0m, 0), trendSales, trendPurchases, source, lowStock, todayDeleted);
    }
}
