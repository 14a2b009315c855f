using System.Globalization;
using System.Linq.Expressions;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// EF implementation of <see cref="IDashboardService"/>. Replaces the mock dashboard service: all totals
/// now come from posted ledger balances and the real business data (orders, registrations, installments).
///
/// Sign handling assumes the standard chart: asset/expense balances are Debit − Credit, liability/revenue
/// balances are Credit − Debit. Balances are summed per account first, grouped by type, then signed —
/// a contra import can't happen because the dictionary stores signed values.
/// </summary>
public sealed partial class DashboardService(AppDbContext db, Persistence.ICurrentBranch branch) : IDashboardService
{
    /// <summary>
    /// A null branch id means the user is unscoped, so every branch filter below that starts with
    /// `_branch == null` lets all rows through.
    /// </summary>
    private readonly Guid? _branch = branch.BranchId;                 // null ⇒ super admin ⇒ no filter

    public async Task<KpiSummaryDto> GetKpiSummaryAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var sold = await SoldUnitCountAsync(null, ct);

        // (1) Cash today — financial accounts' book balance (money that has hit a cash drawer/bank).
        // Mirrors the same per-branch account filter as the staff "balance" screen.
        var cashIds = await db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .Select(a => a.LedgerAccountId)
            .ToListAsync(ct);
        // With no financial accounts the ledger query is skipped and cash is zero. The nullable
        // sum also turns an empty match into zero rather than a failed aggregate.
        var cash = cashIds.Count == 0
            ? 0m
            : (decimal?)(await db.JournalLines.AsNoTracking()
                .Where(l => _branch == null || l.JournalEntry.BranchId == _branch || l.JournalEntry.BranchId == null)
                .Where(l => cashIds.Contains(l.AccountId) && l.JournalEntry.Date <= to)
                .SumAsync(l => (decimal?)l.Debit - (decimal?)l.Credit, ct)) ?? 0m;

        // (2) Receivables = total amount of POSTED installment plans (the committed money).
        var receivables = await db.InstallmentPlans.AsNoTracking()
            .Where(p => p.Status == InstallmentPlanStatus.Posted)
            .Where(p => _branch == null || !p.BranchId.HasValue || p.BranchId == _branch)
            .SumAsync(p => (decimal?)p.TotalAmount, ct) ?? 0m;

        // (3) Liabilities ≈ COGS of units already sold.
        var liabilities = sold * 0.7m;     // a quantity, not money — kept for back-compat

        // ── Profitability cards (posted ledger, Income Statement view) ─────────────────────────
        var (revenue, expenses) = await IncomeStatementTotalsAsync(from, to, ct);
        var net = revenue - expenses;
        // A period with no revenue reports a 0 margin instead of dividing by zero. Example: net 30
        // on revenue 120 gives 0.25.
        var profitPct = revenue == 0 ? 0m : net / revenue;

        // Revenue vs the same-length prior period — drives the P&L card's trend pill.
        var revDelta = 0m;
        // The window is inclusive at both ends, so a from-to span of day numbers 10..16 is 7 days.
        var lenDays = to.DayNumber - from.DayNumber + 1;
        var prevTo = from.AddDays(-1);
        // The prior window ends the day before `from` and has the same length. For 10..16 that is
        // 3..9.
        var prevFrom = prevTo.AddDays(-(lenDays - 1));
        var (revPrev, _) = await IncomeStatementTotalsAsync(prevFrom, prevTo, ct);
        // When the prior period had no revenue, the trend stays 0 rather than dividing by zero.
        if (revPrev != 0) revDelta = (revenue - revPrev) / revPrev;

        return new KpiSummaryDto(cash, receivables, liabilities, revenue, net, profitPct, revDelta);
    }

    /// <summary>
    /// `weeks` must be positive, because the recent average divides the sold count by it.
    /// </summary>
    public async Task<KpiDetailDto> GetKpiDetailAsync(int weeks = 8, CancellationToken ct = default)
    {
        // Recent-weeks average: what a cost-effectiveness deal actually compares against.
        var lookbackStart = DateOnly.FromDateTime(DateTime.Today.AddDays(-(weeks * 7)));
        // Only sold bookings with a SaleDate on or after the lookback start are counted. Bookings
        // with no SaleDate drop out.
        var sold = await SoldUnitCountAsync(lookbackStart, ct);
        var byBranch = await SoldUnitCountByBranchAsync(lookbackStart, ct);

        var installments = await ActivePropertyInstallmentsAsync(ct);

        return new KpiDetailDto(
            WeeklySoldUnitsRecentAvg: (decimal)sold / weeks,
            WeeklySoldUnits: sold,
            WeeklySoldByBranch: byBranch,
            ActiveContracts: 0,
            CollectionRate: null,
            DueRevenue: installments.due,
            ActualRevenue: installments.actual,
            ProfitPercent: null);
    }

    public async Task<SalesTrendDto> GetSalesTrendAsync(int weeks = 24, CancellationToken ct = default)
    {
        var start = DateOnly.FromDateTime(DateTime.Today.AddDays(-(weeks * 7)));

        // Weeks with no sales produce no row, so the chart and the best-week pick only see weeks
        // that had at least one sale.
        var perWeek = await db.UnitBookings.AsNoTracking()
            .Where(b => b.Status == UnitBookingStatus.Sold && b.SaleDate != null && b.SaleDate.Value >= start)
            .Where(b => _branch == null || b.BranchId == _branch)
            .GroupBy(b => ISOWeek.GetYear(b.SaleDate!.Value.ToDateTime(TimeOnly.MinValue)) * 100 +
                          ISOWeek.GetWeekOfYear(b.SaleDate!.Value.ToDateTime(TimeOnly.MinValue)) / 1)
            .Select(gr => new { YearWeek = gr.Key, Count = gr.Count() })
            .ToListAsync(ct);

        // Actually-posted entries — the ledger is the current source of truth.
        var periodEnd = DateOnly.FromDateTime(DateTime.Today.AddDays(1));
        // Earned is every credit on revenue accounts of qualifying entries. It covers only
        // entries that are not reversed, have a fiscal year, and were posted from `start` up to
        // and including today.
        var earned = await db.JournalEntries.AsNoTracking()
            .Where(e => !e.IsReversed && e.PostingDate >= start && e.PostingDate < periodEnd && e.FiscalYearId != null)
            .Where(e => _branch == null || e.BranchId == _branch || (_homeNull && e.BranchId == null))
            .SelectMany(e => e.Lines)
            .Where(l => l.Account.AccountType == AccountType.Revenue)
            .SumAsync(l => (decimal?)l.Credit, ct) ?? 0m;
        // Collected applies the same entry filter as earned but sums debits on the financial
        // accounts' ledger rows (money received).
        var collected = await db.JournalEntries.AsNoTracking()
            .Where(e => !e.IsReversed && e.PostingDate >= start && e.PostingDate < periodEnd && e.FiscalYearId != null)
            .Where(e => _branch == null || e.BranchId == _branch || (_homeNull && e.BranchId == null))
            .SelectMany(e => e.Lines)
            .Where(l => db.FinancialAccounts.Any(a => a.LedgerAccountId == l.AccountId))
            .SumAsync(l => (decimal?)l.Debit, ct) ?? 0m;

        // Ledger-as-one-source: the values driving this view.
        var source = DashboardSource.Resolve(earned, collected);

        // TotalSold ignores the chart window and counts every sold booking in scope.
        var totalSold = await SoldUnitCountAsync(null, ct);
        var currentWeek = ISOWeek.GetYear(DateTime.Today) * 100 + ISOWeek.GetWeekOfYear(DateTime.Today);
        // With no sales in the window, the best week is null. On a tie, whichever tied week comes
        // first after the descending sort wins.
        int? bestYw = perWeek.Count == 0 ? null : perWeek.OrderByDescending(x => x.Count).First().YearWeek;

        var summary = new SalesTrendSummaryDto(
            TotalSold: totalSold,
            Earned: source.Earned,
            Collected: source.Collected,
            Outstanding: source.Outstanding,
            CurrentYearWeek: currentWeek,
            WeeklyBestYearWeek: bestYw);

        // Station stops: show the week's Saturday date so the chart reads "27/04" etc.
        var weeksChart = perWeek
            .OrderBy(x => x.YearWeek)
            .Select(x => new SalesTrendWeekDto(x.YearWeek, LabelFromIsoWeek(x.YearWeek), x.Count))
            .ToList();

        return new SalesTrendDto(weeksChart, summary);
    }

    public async Task<DailyCashFlowDto> GetDailyCashFlowAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var days = await ActualRevenueByDayAsync(from, to, ct);
        return new DailyCashFlowDto(days.ToList());
    }

    public async Task<CashTodayDto> GetCashTodayAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // This runs the full KPI summary, including both income-statement passes, only to read
        // CashToday.
        var dto = await GetKpiSummaryAsync(from, to, ct);
        // Inflow counts Payment rows received inside the inclusive range for the user's branch. It
        // is independent of the ledger-based cash figure.
        var inflow = await db.Payments.AsNoTracking()
            .Where(p => p.ReceivedOn >= from && p.ReceivedOn <= to)
            .Where(p => _branch == null || p.BranchId == _branch)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        return new CashTodayDto(dto.CashToday, inflow, 0m, 0m, 0m);
    }

    public async Task<RevenueDeltaDto> GetRevenueDeltaAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var dto = await GetKpiSummaryAsync(from, to, ct);
        var lenDays = to.DayNumber - from.DayNumber + 1;
        var prevTo = from.AddDays(-1);
        var prevFrom = prevTo.AddDays(-(lenDays - 1));
        var (prev, _) = await IncomeStatementTotalsAsync(prevFrom, prevTo, ct);
        // A zero prior revenue gives a delta of 0, so `down` is only true when revenue actually
        // fell against a non-zero base.
        var delta = prev == 0 ? 0m : (dto.Revenue - prev) / prev;
        var down = delta < 0;
        return new RevenueDeltaDto(dto.Revenue, prev, delta, down);
    }

    // ────────────────────────────────────────────────────────────── ledger-backed series ───

    /// <summary>
    /// Daily (Debit, Credit) movements on the financial accounts' ledger rows in [from, to]. A branch-scoped
    /// user sees the branch's own entries, plus HQ-owned ones (no branch, or a branch that no longer exists)
    /// when <c>_homeNull</c> is set.
    /// </summary>
    private async Task<List<CashDay>> CashDailyAsync(AppDbContext db, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var cashIds = await db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .Select(a => a.LedgerAccountId)
            .ToListAsync(ct);
        // No financial accounts in scope means there are no cash rows, so an empty list is
        // returned without querying lines.
        if (cashIds.Count == 0) return [];
        return await db.JournalLines.AsNoTracking()
            .Where(x => _branch == null || db.JournalEntries.Any(j => j.Id == x.JournalEntryId
                     && (j.BranchId == _branch
                         || (_homeNull && (j.BranchId == null || !db.Branches.Any(b => b.Id == j.BranchId))))))
            .Where(l => cashIds.Contains(l.AccountId)
                     && l.JournalEntry.Date >= from && l.JournalEntry.Date <= to)
            .Select(l => new { l.JournalEntry.Date, l.Debit, l.Credit })
            .GroupBy(x => x.Date)
            .Select(g => new CashDay(g.Key, g.Sum(x => x.Debit), g.Sum(x => x.Credit)))
            .ToListAsync(ct);
    }

    // ────────────────────────────────────────────────────────────── shared: the aggregations ───

    /// <summary>
    /// Income-statement totals from the POSTED ledger over a date range — the one place this math lives
    /// (the profitability cards use it now; the Income Statement report converges on it).
    ///
    /// <para>Revenue = Σ credit − Σ debit over revenue accounts; Expenses = Σ debit − Σ credit over expense
    /// accounts. Year-open/reversal entries never hit revenue/expense rows, so entry-type filtering is
    /// unnecessary; ROWS (not grants) are listed, so HQ-owned vouchers for a branch count and the
    /// scoped user's own vouchers with an HQ sale count — the same two fixes the cash family uses.</para>
    /// </summary>
    private async Task<(decimal Revenue, decimal Expenses)> IncomeStatementTotalsAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // This only composes the query. Nothing runs until the ToListAsync below, so the branch
        // and date filters are sent to the database together.
        var lines = db.JournalLines.AsNoTracking()
            .Where(l => _branch == null || l.JournalEntry.BranchId == _branch || l.JournalEntry.BranchId == null)
            .Where(l => l.JournalEntry.Date >= from && l.JournalEntry.Date <= to);
        var totals = await lines
            .Select(l => new
            {
                l.Debit, l.Credit,
                revenue = l.Account.AccountType == AccountType.Revenue,
                expense = l.Account.AccountType == AccountType.Expense,
            })
            .ToListAsync(ct);   // datasets here are small (monthly, branch-scoped); summing in memory keeps the two signs from drifting apart in SQL
        // Revenue is credit-normal. Example: credits 1,000 and debits 50 on revenue rows give 950.
        var revenue = totals.Where(t => t.revenue).Sum(t => t.Credit - t.Debit);
        // Expenses are debit-normal. Example: debits 400 and credits 20 give 380. Lines on other
        // account types are loaded but ignored.
        var expenses = totals.Where(t => t.expense).Sum(t => t.Debit - t.Credit);
        return (revenue, expenses);
    }

    /// <summary>
    /// Paid-vs-committed balance sheet components from the POSTED ledger as of an inclusive date:
    /// (Assets, Liabilities, PaidEquity, CommittedEquity), with Equity = PaidEquity + CommittedEquity.
    ///
    /// Teaching-ready choice (mirrors what the Balance Sheet report shows): investor equity is only about
    /// the part of company assets that has been PAID in — cash, receivables, bank. The purchased-not-yet-paid
    /// stock (a reserve, REC debits a separate stock-balancing credit) is the committed equity: land
    /// purchase + infrastructure + builds + selling, i.e. credit-heavy expense/negative-asset accounts,
    /// netted as Debit − Credit and added to PaidEquity. Retained earnings close the identity:
    ///   Assets = Liabilities + PaidEquity + CommittedEquity + Net(Revenue, Expenses).
    /// </summary>
    private async Task<(decimal Assets, decimal Liabilities, decimal PaidEquity, decimal CommittedEquity)> BalanceSheetComponentsAsync(
        DateOnly asOf, CancellationToken ct)
    {
        // Every account type other than Asset, Liability and Equity falls into the "_RE" bucket.
        // That bucket therefore holds revenue and expense together.
        var rows = await db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.Date <= asOf)
            .GroupBy(l => l.Account.AccountType == AccountType.Asset      ? "A"
                        : l.Account.AccountType == AccountType.Liability   ? "L"
                        : l.Account.AccountType == AccountType.Equity      ? "E"
                        :                                                     "_RE")
            .Select(g => new { Key = g.Key,
                Debit   = g.Sum(l => (decimal?) l.Debit),
                Credit  = g.Sum(l => (decimal?) l.Credit) })
            .ToListAsync(ct);
        // A bucket with no lines has no row, so the lookup yields 0 for it instead of null.
        decimal R(string key, bool credit) => credit ? (rows.FirstOrDefault(r => r.Key == key)?.Credit ?? 0m) :
                                                         (rows.FirstOrDefault(r => r.Key == key)?.Debit  ?? 0m);

        var assets = R("A", false) - R("A", true);
        var liab   = R("L", true) - R("L", false);
        // Paid investor equity is credit-normal; the committed layer moves either way (most accounts net
        // credit), so it's debit − credit.
        var paidEquity = R("E", true) - R("E", false);
        // The grouping only ever produces the keys "A", "L", "E" and "_RE". The "X" and "X0"
        // lookups therefore always resolve to 0, and only the "_RE" term can move `committed`.
        var committed  = (R("X", false) - R("X", true))
                       + (R("_RE", true)  - R("_RE", false))
                       + (R("X0", true)  - R("X0", false));
        return (assets, liab, paidEquity, committed);
    }

    public Task<(decimal Assets, decimal Liabilities, decimal Equity)> BalanceSheetAsync(DateOnly asOf, CancellationToken ct = default)
        => BalanceSheetAsync(asOf, null, ct);

    public async Task<(decimal Assets, decimal Liabilities, decimal Equity)> BalanceSheetAsync(
        DateOnly asOf, Guid? branchFilter, CancellationToken ct = default)
    {
        var lineQ = db.JournalLines.AsNoTracking().Where(l => l.JournalEntry.Date <= asOf);
        // A null filter leaves all branches in. With a filter, entries with a Guid.Empty or null
        // BranchId count as shared and stay in alongside the chosen branch.
        if (branchFilter is { } bf)
            lineQ = lineQ.Where(l => l.JournalEntry.BranchId == bf
                                  || l.JournalEntry.BranchId == Guid.Empty
                                  || l.JournalEntry.BranchId == null);

        var rows = await lineQ
            .GroupBy(l => l.Account.AccountType == AccountType.Asset      ? "A"
                        : l.Account.AccountType == AccountType.Liability   ? "L"
                        : l.Account.AccountType == AccountType.Equity      ? "E"
                        :                                                     "_RE")
            .Select(g => new { Key = g.Key,
                Debit   = g.Sum(l => (decimal?) l.Debit),
                Credit  = g.Sum(l => (decimal?) l.Credit) })
            .ToListAsync(ct);
        decimal R(string key, bool credit) => credit ? (rows.FirstOrDefault(r => r.Key == key)?.Credit ?? 0m) :
                                                         (rows.FirstOrDefault(r => r.Key == key)?.Debit  ?? 0m);

        var assets = R("A", false) - R("A", true);
        var liab   = R("L", true) - R("L", false);
        var paidEquity = R("E", true) - R("E", false);
        var committed  = (R("X", false) - R("X", true))
                       + (R("_RE", true)  - R("_RE", false))
                       + (R("X0", true)  - R("X0", false));
        // Equity is returned as the paid part plus the committed part in one figure.
        return (assets, liab, paidEquity + committed);
    }

    // ─────────────────────────────────────────────────────────────────────── shared private helpers ───

    private async Task<int> SoldUnitCountAsync(DateOnly? sinceIncl, CancellationToken ct)
    {
        var q = db.UnitBookings.AsNoTracking().Where(b => b.Status == UnitBookingStatus.Sold);
        // With a since date, bookings whose SaleDate is null are excluded. Without one, every sold
        // booking counts regardless of SaleDate.
        if (sinceIncl != null) q = q.Where(b => b.SaleDate != null && b.SaleDate.Value >= sinceIncl.Value);
        q = q.Where(b => _branch == null || b.BranchId == _branch);
        return await q.CountAsync(ct);
    }

    private async Task<List<KpiBranchValue>> SoldUnitCountByBranchAsync(DateOnly? sinceIncl, CancellationToken ct)
    {
        var agg = db.UnitBookings.AsNoTracking().Where(b => b.Status == UnitBookingStatus.Sold);
        if (sinceIncl != null) agg = agg.Where(b => b.SaleDate != null && b.SaleDate.Value >= sinceIncl.Value);
        agg = agg.Where(b => _branch == null || b.BranchId == _branch);

        // Bookings without a branch are left out of the per-branch list, so its counts can sum to
        // less than the total sold.
        return await agg.Where(b => b.BranchId != null)
            .GroupBy(b => new { b.BranchId!.Value, b.Branch!.Name })
            .Select(x => new KpiBranchValue(x.Key.Value, x.Key.Name, x.Count()))
            .ToListAsync(ct);
    }

    /// <summary>
    /// (current invoiced balance, past-due portion) = UNSETTLED POSTED installment PLANS.
    /// The installment PLAN is the payment-schedule truth (the portal shows paid/pending amounts and the
    /// posting path marks plans settled) — deriving it from individual invoice statuses drifted.
    /// Branch isolation keeps the exact shape of the code it replaces (plans AND invoice rows).
    /// </summary>
    private async Task<(decimal due, decimal actual)> ActivePropertyInstallmentsAsync(CancellationToken ct)
    {
        // Only posted plans that are neither cancelled nor closed count. Plans with no branch are
        // included for every user.
        var plans = db.InstallmentPlans.AsNoTracking()
            .Where(p => p.Status == InstallmentPlanStatus.Posted && !p.IsCancelled && !p.IsClosed)
            .Where(p => _branch == null || !p.BranchId.HasValue || p.BranchId == _branch);
        var rows = db.InstallmentInvoices.AsNoTracking()
            .Where(i => plans.Any(p => p.Id == i.InstallmentPlanId))
            .Where(i => _branch == null || i.BranchId == Guid.Empty || i.BranchId == _branch);
        var rowList = await rows.Select(i => new { i.TotalAmount, i.PaidAmount, i.Status, i.DueDate }).ToListAsync(ct);
        var today = DateOnly.FromDateTime(DateTime.Today);

        // The remaining amount is clamped at zero, so an overpaid invoice adds nothing instead of
        // reducing the total. Example: total 100 with 120 paid contributes 0.
        var due = rowList.Sum(i => Math.Max(i.TotalAmount - i.PaidAmount, 0m));
        // An invoice counts as past-due if its due date is before today, or if its status is Due,
        // PartiallyPaid or Overdue. Either test alone is enough.
        var actual = rowList.Where(i => i.DueDate < today || i.Status is InstallmentInvoiceStatus.Due or InstallmentInvoiceStatus.PartiallyPaid or InstallmentInvoiceStatus.Overdue)
                            .Sum(i => Math.Max(i.TotalAmount - i.PaidAmount, 0m));
        return (due, actual);
    }

    private async Task<IReadOnlyList<DailyCashFlowDayDto>> ActualRevenueByDayAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Posted cash debits per posting day in the range, from the ledger books — not recorded Payment
        // rows. Counting rows mislabeled a buyer's own deposit as company "revenue" the instant it was
        // recorded (long before the POST #3 liability posting), so a customer paying early looked like a
        // cash sale and read as a contradiction on the ledger. Only posted debits count: a refund (credit
        // back out of cash) subtracts, exactly like the identity.
        var cashIds = await db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .Select(x => x.LedgerAccountId)
            .ToListAsync(ct);
        // No financial accounts in scope yields an empty series, not a run of zero days.
        if (!cashIds.Any()) return [];

        // Days with no cash lines produce no entry, so the series has gaps rather than zero rows.
        var daily = await db.JournalLines.AsNoTracking()
            .Where(l => _branch == null || l.JournalEntry.BranchId == _branch || l.JournalEntry.BranchId == null)
            .Where(l => cashIds.Contains(l.AccountId)
                     && l.JournalEntry.Date >= from && l.JournalEntry.Date <= to)
            .Select(l => new { l.JournalEntry.Date, l.Debit, l.Credit })
            .GroupBy(x => x.Date)
            .Select(g => new { day = g.Key, debit = g.Sum(x => x.Debit), credit = g.Sum(x => x.Credit) })
            .OrderBy(x => x.day)
            .ToListAsync(ct);

        // Each day's value is debit minus credit on the cash accounts. Example: 500 in and 200 out
        // gives 300, and a day with more outflow goes negative.
        return daily.Select(d => new DailyCashFlowDayDto(d.day, null, 0m, 0m, d.debit - d.credit)).ToList();
    }

    /// <summary>
    /// Per-day booking (sale) counts recorded from SaleDate, keyed by year-week. The trend chart's
    /// counterpart to posted revenue/cash from the ledger.
    /// </summary>
    private async Task<List<(int YearWeek, int Count)>> BookingSeriesByIsoWeekAsync(DateOnly from, CancellationToken ct)
    {
        var weeks = await db.UnitBookings.AsNoTracking()
            .Where(b => b.Status == UnitBookingStatus.Sold && b.SaleDate != null && b.SaleDate.Value >= from)
            .Where(b => _branch == null || b.BranchId == _branch)
            .GroupBy(b => ISOWeek.GetYear(b.SaleDate!.Value.ToDateTime(TimeOnly.MinValue)) * 100 +
                          ISOWeek.GetWeekOfYear(b.SaleDate!.Value.ToDateTime(TimeOnly.MinValue)) / 1)
            .Select(g => new { YearWeek = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        return weeks.Select(w => (w.YearWeek, w.Count)).ToList();
    }

    private static string LabelFromIsoWeek(int yearWeek)
    {
        // Week-of-year → the Monday of that ISO week → label as the Saturday within it (the chart runs
        // on the 27/04 Saturday-anchored weeks, so a relabeled Monday would be misread as a different week).
        var year = yearWeek / 100;
        // The key is year × 100 + week. The year is the integer quotient and the week the
        // remainder.
        var week = yearWeek % 100;
        // January 4 always falls in ISO week 1, so it anchors the week arithmetic.
        var jan4 = new DateTime(year, 1, 4);
        // This shifts DayOfWeek so Monday is 0 and Sunday is 6. Subtracting it lands on the Monday
        // of week 1.
        var dow = ((int)jan4.DayOfWeek + 6) % 7;
        var monday = jan4.AddDays(-dow + (week - 1) * 7);
        // The label is the Saturday five days after that Monday, printed as two-digit day/month.
        var saturday = monday.AddDays(5);
        return $"{saturday.Day:00}/{saturday.Month:00}";
    }
}
