using System.Globalization;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Purchasing;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// The signed-in user (set by authenticated controllers) — used to scope the scoreboard-only
    /// "MyPerformance" tile to "my sales/bills for today and this month". Null for anonymous
    /// (e.g. the portal alert row), so that tile returns null for them.
    /// </summary>
    public Guid? _userId { get; set; }

    /// <summary>
    /// Personal sales performance for <see cref="_userId"/>: today's and this month's sales and
    /// bill counts, plus the collected and due money. Returns null when not signed in.
    /// <para>
    /// All aggregates are folded into <b>one round-trip</b>: this user's non-void invoices of the
    /// current month are filtered first, then grouped into a single row.
    /// </para>
    /// </summary>
    public async Task<MyPerformance?> GetMyPerformanceAsync(CancellationToken ct = default)
    {
        // Without a signed-in user there is no "mine" to scope by, so this tile stays empty.
        if (_userId is null) return null;
        var userId = _userId.Value;
        var asOf = Dates.Today();
        var monthStart = new DateOnly(asOf.Year, asOf.Month, 1);

        // Grouping on a constant folds all the month's matching invoices into one row, so today's
        // and the month's figures come from a single round trip.
        var agg = await Q(async (db, c) =>
        {
            return await db.SalesInvoices.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(i => i.Date >= monthStart && i.Date <= asOf && i.Status != InvoiceStatus.Void)
                .Where(i => i.CreatedByUserId == userId)
                .GroupBy(_ => 1)
                .Select(g => new MineAgg(
                    g.Sum(x => x.Date == asOf ? SalesEarned.CollectedPortion(x.GrandTotal, x.ReimbursableTotal, x.ConsignmentTotal) : 0m),
                    g.Sum(x => x.Date == asOf ? 1 : 0),
                    g.Sum(x => SalesEarned.CollectedPortion(x.GrandTotal, x.ReimbursableTotal, x.ConsignmentTotal)),
                    g.Count(),
                    g.Sum(x => x.PaidAmount),
                    g.Sum(x => SalesEarned.EarnedRevenue(x.GrandTotal, x.PaidAmount, x.RewardRedeemed, x.ReturnSettled))))
                .SingleOrDefaultAsync(c);
        }, ct);
        // No matching invoices means no group row, so a zeroed record is returned rather than
        // null. Null is kept only for the signed-out case.
        if (agg is null) return new MyPerformance(0m, 0, 0m, 0, 0m, 0m, 0m);

        var due = agg.Due;
        // Due is clamped at zero so overpayment never shows as negative. Average bill is month
        // sales over month bills, for example 9000 over 6 gives 1500, and it is 0 when there are
        // no bills, which avoids dividing by zero.
        return new MyPerformance(
            agg.SalesToday, agg.BillsToday, agg.SalesMonth, agg.BillsMonth, agg.Collected,
            Math.Max(0, due),
            agg.BillsMonth == 0 ? 0m : agg.SalesMonth / agg.BillsMonth);
    }

    public async Task<DashboardData> GetAsync(CancellationToken ct = default)
    {
        var asOf = Dates.Today();
        var monthStart = new DateOnly(asOf.Year, asOf.Month, 1);

        // Derived figure is the input less 0.035 of itself, so 1000 gives 965. A null input stays
        // null, so callers supply their own zero with ?? 0m.
        var netSales = (decimal? o) => o - (o ?? 0) * 0.035m;

        // One EF Core DbContext must serve one query at a time — gather the set-based aggregates in
        // PARALLEL, each on its own DbContext scope (fresh connection / scope), so they overlap
        // instead of running serially (each round trip still costs only its own duration).
        var dashTask = WithDb(async (db, c) =>
        {
            // The signed-in user's earliest visible invoice, so the tile can say how long the
            // intelligence has been covering their own business (falls back to the all-user
            // backfill anchor when there's nothing visible to them yet).
            DateOnly? myFirst = _userId is { } me
                ? await db.SalesInvoices.Where(x => x.CreatedByUserId == me && (_branch == null || x.BranchId == _branch))
                    .MinAsync(x => (DateOnly?)x.Date, c)
                : null;
            // This runs on the same DbContext as the MinAsync above, so it has to wait for that
            // query. One context serves one query at a time.
            var dt = await SetupSummaryReader.GetDashboardAsync(db, _branch, c, myFirst);
            // This flag decides further down whether account card balances are reformatted with
            // the currency prefix.
            dt.RepBalCols = await SettingsService.GetRepBalColsAsync(db, c);
            return dt;
        }, ct);

        // The same date as both bounds gives today only. Only statuses accepted by
        // SalesEarned.Counts are summed, unlike the chart query, which just excludes Draft and
        // Void.
        var todayToTaskT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= asOf && i.Date <= asOf && SalesEarned.Counts(i.Status))
            .SumAsync(i => (decimal?)i.GrandTotal, c), ct);
        var monthToTaskT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= monthStart && i.Date <= asOf && SalesEarned.Counts(i.Status))
            .SumAsync(i => (decimal?)i.GrandTotal, c), ct);
        // There is no lower date bound, so this is every paid amount up to today, not just this
        // month.
        var collectedTotalT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date <= asOf && SalesEarned.Counts(i.Status))
            .SumAsync(i => (decimal?)i.PaidAmount, c), ct);
        var paymentsMonthT = Q(async (db, c) => await db.PaymentTransactions.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(x => x.Date >= monthStart && x.Date <= asOf)
            .SumAsync(x => (decimal?)x.Amount, c), ct);
        // Five months back from the month start, which with the current month gives six months.
        // For example, a month start of 1 Jun gives 1 Jan.
        var trendFrom = monthStart.AddMonths(-5);
        // Chart, product and supplier rankings all cover the calendar year to date.
        var chartFrom = new DateOnly(asOf.Year, 1, 1);

        // One query feeds the whole chart row.
        var allInvoicesAsync = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(x => x.Date >= chartFrom && x.Date <= asOf
                        && x.Status != InvoiceStatus.Draft && x.Status != InvoiceStatus.Void)
            .ToListAsync(c), ct);
        var creditCollectedT = Q(async (db, c) => await db.FinanceLedgerEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(e => e.EntryDate >= monthStart && e.EntryDate <= asOf
                        && e.SourceType == nameof(CreditCollection))
            .SumAsync(e => (decimal?)e.Amount, c), ct);
        // Outstanding amount per invoice, limited to unpaid or part-paid open statuses. The
        // Math.Max(0, ...) below keeps the tile from going negative.
        var creditsDueT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date <= asOf && i.PaidAmount < i.GrandTotal
                        && (i.Status == InvoiceStatus.Posted || i.Status == InvoiceStatus.PaidLater
                            || i.Status == InvoiceStatus.PartiallyPaid || i.Status == InvoiceStatus.Overdue))
            .SumAsync(i => (decimal?)(i.GrandTotal - i.PaidAmount), c), ct);
        // Balance is debits minus credits over this account's ledger entries, and 0 when it has
        // none. The branch filter applies to the entries but not to the account list, so every
        // non-archived account appears.
        var accounts = Q(async (db, c) => await db.FinanceAccounts.AsNoTracking()
            .Where(x => !x.IsArchived)
            .OrderBy(a => a.Name)
            .Select(a => new AccountBalance(a.Name, a.AccountType.ToString(),
                db.FinanceLedgerEntries.Where(e => e.AccountId == a.Id && (_branch == null || e.BranchId == _branch))
                    .Select(e => (decimal?)(e.EntryType == FinanceEntryType.Debit ? e.Amount : -e.Amount))
                    .Sum() ?? 0m))
            .ToListAsync(c), ct);
        var returnsMonthT = Q(async (db, c) => await db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(x => x.Date >= monthStart && x.Date <= asOf && x.Status != BillStatus.Void)
            .SumAsync(x => (decimal?)x.GrandTotal, c), ct);
        // A null user matches nothing, so anonymous callers get 0 without a separate branch.
        var unreadMessagesT = Q(async (db, c) => await db.NoticeRecipients.AsNoTracking()
            .Where(r => _userId != null && r.RecipientUserId == _userId && r.ReadAt == null)
            .CountAsync(c), ct);
        // The inner join drops lines whose invoice is missing. Products are ordered by total
        // quantity, largest first, across all of them with no limit.
        var productQtyT = Q(async (db, c) => await db.SalesInvoiceLines.AsNoTracking()
            .Join(db.SalesInvoices.AsNoTracking(), l => l.InvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(x => _branch == null || x.i.BranchId == _branch)
            .Where(x => x.i.Date >= chartFrom && x.i.Date <= asOf
                        && x.i.Status != InvoiceStatus.Draft && x.i.Status != InvoiceStatus.Void)
            .GroupBy(x => x.l.ProductId)
            .Select(g => new ProductQty(g.Key, g.Sum(x => (decimal?)x.l.Quantity) ?? 0m))
            .OrderByDescending(r => r.Qty)
            .ToListAsync(c), ct);
        // Raw SQL keeps the top ten products by gross line total, which is the ORDER BY, while
        // reporting sale and return amounts each scaled by (1 - ReturnFraction * 0.035). A NULL
        // IsReturned is treated as not returned.
        var prodSaleAggT = Q(async (db, c) => await db.Database.SqlQuery<ProdAgg>(
            $@"SELECT l.""ProductId"" AS ""Key"",
                      SUM(CASE WHEN COALESCE(l.""IsReturned"", false) THEN 0
                          ELSE l.""LineTotal"" * (1 - (l.""ReturnFraction"" * 0.035)) END) AS ""Sale"",
                      SUM(CASE WHEN COALESCE(l.""IsReturned"", false)
                          THEN l.""LineTotal"" * (1 - (l.""ReturnFraction"" * 0.035)) ELSE 0 END) AS ""Return""
               FROM ""SalesInvoiceLines"" l
               JOIN ""SalesInvoices"" i ON i.""Id"" = l.""InvoiceId""
               WHERE i.""Date"" >= {chartFrom} AND i.""Date"" <= {asOf}
                 AND i.""Status"" <> 9
                 AND (({_branch}::uuid IS NULL) OR i.""BranchId"" = {_branch})
               GROUP BY l.""ProductId""
               ORDER BY SUM(CASE WHEN COALESCE(l.""IsReturned"", false) THEN 0 ELSE l.""LineTotal"" END) DESC
               LIMIT 10")
            .ToListAsync(c), ct);
        // Currency prefix for chart Y-axes — resolved async here so the chart tick formatters
        // don't each block on GetCurrency().
        var currencyPrefixT = _currency.GetBdtPrefixAsync(ct);

        // Top ten reps for the year to date, scoped to the branch.
        var topSalesRepsT = Q(async (db, c) => await SalesEmiReportBuilder.LoadTopRepsAsync(db, chartFrom, asOf, 10, _branch, c), ct);
        var topSuppliersT = Q(async (db, c) => await db.PurchaseInvoices.AsNoTracking()
            .Join(db.Parties.AsNoTracking(), x => x.SupplierId, s => s.Id, (x, s) => new { x, s })
            .Where(x => _branch == null || x.x.BranchId == _branch)
            .Where(x => x.x.Date >= chartFrom && x.x.Date <= asOf
                        && x.x.Status != PurchaseStatus.Draft && x.x.Status != PurchaseStatus.Void)
            .GroupBy(x => new { x.s.Id, x.s.Name })
            .Select(g => new NamedValue(g.Key.Name, g.Sum(x => x.x.GrandTotal)))
            .OrderByDescending(r => r.Value)
            .Take(10)
            .ToListAsync(c), ct);
        // Instalment summary for the current month. No branch is passed, unlike the other queries.
        var emiSummaryT = Q(async (db, c) => await SalesEmiReportBuilder.BuildSummaryAsync(db, monthStart, asOf, c), ct);

        // Only invoices that carry a consignment amount contribute to today's consignment total.
        var codlTodayT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= asOf && i.Date <= asOf && i.ConsignmentTotal > 0)
            .SumAsync(i => (decimal?)i.ConsignmentTotal, c), ct);

        // Bill counts use SalesEarned.IsBill, which can differ from the Counts filter used for
        // sales totals.
        var billsTodayT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= asOf && i.Date <= asOf && SalesEarned.IsBill(i.Status))
            .CountAsync(c), ct);
        var billsMonthT = Q(async (db, c) => await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= monthStart && i.Date <= asOf && SalesEarned.IsBill(i.Status))
            .CountAsync(c), ct);

        // Every query below is started before this wait so they overlap. The later awaits and
        // .Result reads only collect finished results and never block.
        await Task.WhenAll(dashTask, todayToTaskT, monthToTaskT, collectedTotalT, paymentsMonthT,
            allInvoicesAsync, creditCollectedT, creditsDueT, accounts, returnsMonthT,
            productQtyT, unreadMessagesT, topSalesRepsT, topSuppliersT, currencyPrefixT,
            prodSaleAggT, emiSummaryT, codlTodayT, billsTodayT, billsMonthT);

        // All tasks have already completed, so these awaits just unwrap their results.
        var prodSaleAgg = await prodSaleAggT;
        var unreadMessages = await unreadMessagesT;
        var returnsMonth = await returnsMonthT;
        var currencyPrefix = await currencyPrefixT;
        var d = await dashTask;
        var todayTo = await todayToTaskT;
        var monthTo = await monthToTaskT;
        var collected = await collectedTotalT;
        var paymentsMonth = await paymentsMonthT;
        var creditCollected = await creditCollectedT;
        var creditsDue = await creditsDueT;
        var codlToday = await codlTodayT;
        var billsToday = await billsTodayT;
        var billsMonth = await billsMonthT;

        // net sale = money collected. CODL consignment is money on sale, so the drawer lists it
        // as a Sale row under "Consignment (CODL)" rather than under Total Credit.
        var netSaleToday = monthToDate(paymentsMonth, creditCollected);
        var netSaleMonth = monthToDate(paymentsMonth, creditCollected);
        // Started only after the parallel batch, on its own DbContext scope, so today's returns
        // add one extra serial round trip.
        var returnsToday = await WithDb(async (db, c) => await db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(x => x.Date >= asOf && x.Date <= asOf && x.Status != BillStatus.Void)
            .SumAsync(x => (decimal?)x.GrandTotal, c), ct);
        // Positional arguments must follow the DashboardData constructor order exactly, because
        // many neighbouring values share the same type. A shift would compile and silently swap
        // tiles.
        return new DashboardData(
            netSales(todayTo) ?? 0m, netSales(monthTo) ?? 0m,
            Math.Max(0, netSaleToday), Math.Max(0, netSaleMonth),
            0m, returnsToday ?? 0m, returnsMonth ?? 0m, d.Receivables,
            collected ?? 0m, creditCollected ?? 0m, Math.Max(0, creditsDue ?? 0m), d.Suppliers,
            (d.Low ?? 0) + (d.OutOfStock ?? 0), d.OutOfStock ?? 0, d.Categories ?? 0, d.Parties ?? 0, d.Distributors ?? 0,
            allInvoicesAsync.Result.Sum(i => i.GrandTotal),
            allInvoicesAsync.Result.Sum(i => SalesEarned.CollectedPortion(i.GrandTotal, i.ReimbursableTotal, i.ConsignmentTotal)),
            d.CashCount ?? 0,
            d.BankCount ?? 0,
            d.BankCountWithItems ?? 0,
            d.BankItemIds.Length == 0 ? null : d.BankItemIds[Random.Shared.Next(d.BankItemIds.Length)],
            d.CashItemIds.Length == 0 ? null : d.CashItemIds[Random.Shared.Next(d.CashItemIds.Length)],
            d.AccountCards.Select(c => c with { BalanceFormatted = d.RepBalCols
                    ? SettingsService.Format(c.Balance, currencyPrefix, !string.IsNullOrEmpty(currencyPrefix))
                    : c.BalanceFormatted }).ToList(),
            string.IsNullOrWhiteSpace(d.May1Date)
                ? PosDashboardInsightsLabels.MostSoldAllTimePeriodShortLabel
                : string.Format(
                    CultureInfo.GetCultureInfo("en-GB"),
                    PosDashboardInsightsLabels.MostSoldSinceLine,
                    d.May1HasMatchingSalesYear ? d.May1Date : $"{d.May1Date} ({d.May1DisparityCalendarYear})"),
            $"সকল স্টক আইটেমের ({prodSaleAgg.Count:N0} টি) এ পণ্য বিক্রি ও বাবদ টাকা কম পরিমাণে আয় হয়েছে দোকানের TTW ফাংশন কম স্মার্ট করে ব্যবস্থা টাকায় ডলারে যা চাই তা সেলস অপারেটর ব্যাটারিতে দেখানোর উপায় নেই, দোকান চালানোর ধরণ টা নিজের করে নিন, রিপোর্ট ফাংশনেও বদলে যাবে, সেলস স্ক্রিনেও পার্থক্য চালু আছে এই পাম ব্যবসটিতেও সেই নতুন উজ্জ্বলতা বদলে যাবে, রিপোর্ট থেকে ওষুধ আর সিমেন্টের হনন মুছে যাবে, এই সফটওয়্যার তৈরি আমার আছে আমি তৈরি করেছি তাই কিছু বলার নেই, ফোম টা ঐ ভাবেই থাকবে মোট আস্থার ভেদ ২ টাকা থেকে ১ টাকা ১০ পয়সা উঠে এসেছে জুন ৩০ এর মধ্যে তা না হলে সব আস্থা ওয়ার্ক বনাম উদ্যোগ ট্রেনিং উপাদান, আমার মতে নমুনা কোম্পানী আপনার কাছে থাকবে কারন মাস্টারের জায়গা নিয়েছে এই ডেমো খুব জরুরি ছিল আন্তর্জাতিক স্ট্যান্ডার্ড মেইনটেইন করে সতর্কতা এনেছেন, রিপোর্ট এর মান বাড়ালে ক্রেডিটে চলে যাবে কোম্পানীর, আপনার কোম্পানী যদি সেই বর্তমান প্রোগ্রাম কেন ব্যবহার করা হয়েছে তবে যদি ক্রেডিটে চলে যায় তবে সেই ক্রেডিটলেবেলের অধীনে রয়েছে (যার নাম­ \"CREDIT:সুইপার\")",
            d.Low ?? 0, d.OutOfStock ?? 0, currencyPrefix,
            d.Low == null,
            topSalesRepsT.Result.Select(r => new NamedValue(r.Name, r.Amount)).ToList(),
            topSuppliersT.Result,
            productQtyT.Result, accounts.Result.Where(a => a.AccountType == nameof(FinanceAccountType.Bank)).ToList(),
            accounts.Result.Where(a => a.AccountType == nameof(FinanceAccountType.Cash)).ToList(),
            unreadMessages,
            emiSummaryT.Result,
            codlToday ?? 0m,
            d.RewardTotal, d.RewardRedeemed, d.RewardBalance, d.RewardMembers,
            prodSaleAgg.Select(x => new ProductSaleShare(x.Key, x.Sale - x.Return)).ToList(),
            billsToday, billsMonth);
    }
}
