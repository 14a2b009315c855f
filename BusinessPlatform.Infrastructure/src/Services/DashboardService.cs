using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The dashboard boundary. It lives in Infrastructure rather than Sales because it spans Sales,
/// Inventory, CRM and Reports.
///
/// Widget failure is contained per widget: a query that cannot be read degrades to an empty
/// value and the page still renders.
/// </summary>
public sealed partial class DashboardService : IDashboardService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<DashboardService> _log;
    private readonly ICacheService _cache;
    private readonly ITenantContext _tenant;
    private readonly ICurrentUser _user;
    private readonly IBranchAccess _branchAccess;
    private Guid? _branch;
    private bool _homeNull;
    private const int DetailRows = 25;

    private async Task ScopeBranchAsync(CancellationToken ct)
    {
        // These are instance fields, so the branch scope set here is shared by every query this
        // instance runs afterwards.
        _branch = (await _branchAccess.GetAsync(ct)).FilterBranchId;
        // _homeNull is true only when a branch filter is set and it equals the default branch.
        // Every WhereBranch call and the unassigned-row helpers below depend on this flag.
        _homeNull = _branch is { } b && b == await _branchAccess.DefaultBranchIdAsync(ct);
    }

    public DashboardService(IServiceScopeFactory scopes, ILogger<DashboardService> log,
        ICacheService cache, ITenantContext tenant, ICurrentUser user, IBranchAccess branch)
    {
        _branchAccess = branch;
        _scopes = scopes;
        _log = log;
        _cache = cache;
        _tenant = tenant;
        _user = user;
    }


    /// <summary>
    /// One DbContext per CALL, never one shared context for the summary's fan-out.
    ///
    /// A scoped DbContext is single-threaded, and the summary runs these queries concurrently.
    /// Connection-pool pressure is bounded by the _concurrentDb semaphore in Q(), not by reusing
    /// one context.
    /// </summary>
    private async Task<T> Q<T>(Func<AppDbContext, CancellationToken, Task<T>> query, CancellationToken ct)
    {
        // Waiting happens before the scope is created, so a waiting caller holds no DbContext or
        // connection.
        await _concurrentDb.WaitAsync(ct);
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            return await query(db, ct);
        }
        finally { _concurrentDb.Release(); }
    }

    /// <summary>
    /// One dashboard widget's query, isolated so a failure — an Npgsql/EF throw, which is exogenous work
    /// and not ours to prevent — cannot take the whole page down with it. The exception is logged and
    /// the call site's fallback is returned; cancellation still propagates.
    /// </summary>
    private async Task<T> QSafe<T>(Func<AppDbContext, CancellationToken, Task<T>> query, T fallback,
        string widget, CancellationToken ct)
    {
        try
        {
            // Q holds the semaphore only for the query itself, so a failure here releases it
            // before the fallback is returned.
            return await Q(query, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A canceled query usually means the client left the Blazor circuit. Do not let that bubble out of
            // the dashboard and produce unobserved-task noise in a no-longer-current component.
            _log.LogError(ex, "Dashboard widget '{Widget}' query failed; degrading to empty.", widget);
            return fallback;
        }
    }

    private Task<List<CashDay>> CashLedgerFlowAsync(DateOnly from, DateOnly to, CancellationToken ct) =>
        Q(async (db, ct) =>
        {
            // Day by day over the ledger, the same rule as the day's cash movement: a day with
            // neither money in nor money out is left out, and the caller zero-fills it.
            var all = new List<CashDay>();
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                var (inflow, outflow) = await GetCashMovementAsync(db, d, ct);
                if (inflow + outflow > 0m) all.Add(new CashDay(d, inflow, outflow));
            }
            return all;
        }, ct);

    public async Task<DashboardSummary> SummaryAsync(DateOnly asOf, DashboardScope scope, CancellationToken ct) =>
        await SummaryAsync(DashboardPeriod.MonthOf(asOf), asOf, scope, ct);

    private async Task<DashboardSummary> SharedSummaryAsync(DashboardPeriod period, DateOnly asOf, DashboardScope scope, CancellationToken ct)
    {
        // No tenant has no key surface — compute directly.
        if (!_tenant.HasTenant) return await ComputeSummaryAsync(period, asOf, scope, ct);

        // The version token is part of every dashboard key. Replacing the tenant's version entry
        // orphans all of that tenant's cached summaries at once, without deleting them one by one.
        var contentVersion = await _cache.GetOrSetAsync(TenantCacheKeys.Version(_tenant.BusinessId), VersionTtl,
            _ => Task.FromResult(Guid.NewGuid().ToString("N")[..8]), ct)!;
        var key = TenantCacheKeys.Dashboard(_tenant.BusinessId, contentVersion, asOf,
            $"{period.From:yyyyMMdd}-{period.To:yyyyMMdd}:{scope.Token}:b{_branch:N}");
        return await _cache.GetOrSetAsync(key, SummaryTtl,
                        c => ComputeSummaryAsync(period, asOf, scope, c), ct);
    }

    /// <summary>
    /// Projected stream, appended beyond the actual window.
    /// Weighted moving average over the trailing observed buckets: newer days carry
    /// more weight, so a taper drift out of the window stops influencing the forecast
    /// rather than skewing it for the rest of the window. Confidence is rolling-mean
    /// symmetrical accuracy (1 − mean |pred−act|/((pred+act)/2)) over already-observed
    /// buckets — honest, scale-free, and degrades as variance grows.
    /// </summary>
    private static (List<CashflowPoint> points, double? confidence, string mode) ForecastCashflow(
        List<CashflowPoint> actual, DateOnly partialBucket, bool monthly)
    {
        // Only settled buckets with any movement feed the forecast: the bucket holding asOf is
        // still partial, and empty days would pull the level toward zero. At most the last 14 such
        // buckets are kept.
        var hist = actual.Where(p => p.Date < partialBucket && (p.MoneyIn > 0 || p.MoneyOut > 0))
            .TakeLast(14).ToList();
        // Fewer than four observed buckets give no forecast at all: an empty projection, a null
        // confidence and the mode "insufficient".
        if (hist.Count < 4) return (new List<CashflowPoint>(), null, "insufficient");
        const double alpha = 0.7; // weight decay: newest = 1.0, each older step × 0.7
        var weights = new double[hist.Count];
        var wsum = 0d;
        // Weights rise geometrically toward the newest bucket. With four buckets they are 0.343,
        // 0.49, 0.7 and 1.0, summing to 2.533, so the newest bucket carries about 39% of the
        // level.
        for (var i = 0; i < hist.Count; i++) { weights[i] = Math.Pow(alpha, hist.Count - 1 - i); wsum += weights[i]; }
        // The level is the weighted mean, so a constant series projects to that same constant. For
        // example, MoneyIn of 100 every day gives a level of exactly 100.
        var levelIn = hist.Select((p, i) => (double)p.MoneyIn * weights[i]).Sum() / wsum;
        var levelOut = hist.Select((p, i) => (double)p.MoneyOut * weights[i]).Sum() / wsum;
        // Symmetrical accuracy, not MAPE: a zero projection on an actual bucket was
        // scoring exactly one day of error and dragging smooth windows to ~3% — which
        // is precisely when the forecast was calmest. SACC = 1 − nd/((F+A)/2) stays
        // bounded and degrades in proportion to real variance.
        static double Saccuracy(IEnumerable<(double proj, double act)> pairs)
            => pairs.Select(p => { var d = (p.proj + p.act) / 2d; return d <= 0 ? 1d : 1d - Math.Abs(p.proj - p.act) / d; }).Average();
        // Confidence averages the in and out accuracies equally and is clamped to 0..99. A perfect
        // fit shows 99, never 100, and a very poor fit floors at 0 rather than going negative.
        var conf = Math.Max(0, Math.Min(99, 100 * (0.5 * Saccuracy(hist.Select(p => ((double)p.MoneyIn, levelIn)))
                                                 + 0.5 * Saccuracy(hist.Select(p => ((double)p.MoneyOut, levelOut))))));
        // The horizon is counted in buckets: 2 months for the yearly view and 7 days for the daily
        // views.
        var horizon = monthly ? 2 : 7;
        // Projection starts after the last bucket of the window, which ends at asOf, so forecast
        // points never overlap actual ones. This needs a non-empty actual list, which the hist
        // check above already guarantees.
        var next = actual[^1].Date;
        var points = new List<CashflowPoint>(horizon);
        for (var i = 1; i <= horizon; i++)
        {
            var d = monthly ? next.AddMonths(i) : next.AddDays(i);
            // Both levels are clamped at zero before the decimal cast, so a projected point never
            // shows negative cash.
            points.Add(new CashflowPoint(d, (decimal)Math.Max(0d, levelIn), (decimal)Math.Max(0d, levelOut), true));
        }
        // Ten or more observed buckets report "trend"; four to nine report "trend-short".
        return (points, Math.Round(conf, 1), hist.Count >= 10 ? "trend" : "trend-short");
    }

    private Task<List<ExpenseSlice>> ExpenseByNatureAsync(DateOnly from, DateOnly to, bool expense, CancellationToken ct) =>
        QSafe(async (db, ct) =>
        {
            var kind = expense ? CashbookKind.Expense : CashbookKind.Income;
            var baseRows = db.CashbookEntries.AsNoTracking().Where(x => x.Kind == kind && x.Status != DocumentStatus.Cancelled)
                .Where(x => x.Date >= from && x.Date <= to)
                .Where(x => x.Amount > 0);
            var rows1 = await baseRows.Where(x => _branch == null || x.BranchId == _branch || (_homeNull && x.BranchId == null))
                .Join(db.CashbookCategories.IgnoreQueryFilters(), e => e.CategoryId, c => c.Id, (e, c) => new { c.Name, e.Amount })
                .GroupBy(x => x.Name)
                .Select(g => new { Name = g.Key, Amount = g.Sum(x => x.Amount) })
                .OrderByDescending(x => x.Amount).ThenBy(x => x.Name)
                .Take(5)
                .ToListAsync(ct);
            return rows1.Select(x => new ExpenseSlice(x.Name, x.Amount)).ToList();
        }, new List<ExpenseSlice>(), expense ? "expenseByNature" : "incomeByNature", ct);

    public async Task<CashflowSeries> CashflowAsync(CashflowRange range, DateOnly asOf, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var (from, to, monthly) = ResolveWindow(range, asOf);

        Func<DateOnly, DateOnly> bucketOf = monthly
            ? d => new DateOnly(d.Year, d.Month, 1)
            : d => d;

        // Shared day-level cash ledger (Amount-only, branch-scoped).
        var cf = await CashLedgerFlowAsync(from, to, ct);
        // Both directions are bucketed by the same function, so in the yearly view every day folds
        // into the first of its month.
        var byDayIn = Bucketise(cf.Select(f => new DayAmount(f.Date, f.In)).ToList(), bucketOf);
        var byDayOut = Bucketise(cf.Select(f => new DayAmount(f.Date, f.Out)).ToList(), bucketOf);

        var actual = new List<CashflowPoint>();
        decimal totalIn = 0m, totalOut = 0m;
        // In monthly mode the walk starts at the first of from's month. Buckets without entries
        // still appear as zero points, so the series has no gaps.
        var cur = monthly ? new DateOnly(from.Year, from.Month, 1) : from;
        while (cur <= to)
        {
            var moneyIn = byDayIn.GetValueOrDefault(cur, 0m);
            var moneyOut = byDayOut.GetValueOrDefault(cur, 0m);
            actual.Add(new CashflowPoint(cur, moneyIn, moneyOut, false));
            totalIn += moneyIn; totalOut += moneyOut;
            cur = monthly ? cur.AddMonths(1) : cur.AddDays(1);
        }

        // The current bucket is still partial, so project only from settled buckets.
        var partialBucket = bucketOf(asOf);
        var (forecast, fcConf, fcMode) = ForecastCashflow(actual, partialBucket, monthly);

        return new CashflowSeries(range.ToString(), from, to, monthly ? "month" : "day",
            actual, totalIn, totalOut,
            forecast, fcConf ?? 0,
            fcMode ?? "insufficient");
    }

    /// <summary>Today included as the final bucket. Day: the last 7 days; Week: the last 15 days; Month: this month; Year: Jan–this month.</summary>
    private static (DateOnly from, DateOnly to, bool monthly) ResolveWindow(CashflowRange range, DateOnly asOf) => range switch
    {
        CashflowRange.Days7 => (asOf.AddDays(-6), asOf, false),
        CashflowRange.Days15 => (asOf.AddDays(-14), asOf, false),
        CashflowRange.Month => (new DateOnly(asOf.Year, asOf.Month, 1), asOf, false),
        CashflowRange.Year => (new DateOnly(asOf.Year, 1, 1), asOf, true),
        _ => (asOf.AddDays(-6), asOf, false)
    };

    private static Dictionary<DateOnly, decimal> Bucketise(List<DayAmount> rows, Func<DateOnly, DateOnly> bucketOf)
    {
        var map = new Dictionary<DateOnly, decimal>();
        foreach (var row in rows)
            map[bucketOf(row.Date)] = map.GetValueOrDefault(bucketOf(row.Date), 0m) + row.Amount;
        return map;
    }

    /// <summary>
    /// Top selling products, named from their product group; falls back to the row's own name
    /// when the group is missing.
    /// </summary>
    private async Task<IReadOnlyList<TopProduct>> ResolveTopProductsAsync(List<ProdAgg> rows, CancellationToken ct)
    {
        // An empty input skips the database round trip.
        if (rows.Count == 0) return Array.Empty<TopProduct>();
        var ids = rows.Select(r => r.ProductId).ToList();
        // Soft-deleted products still name their past sales.
        var map = (await Q(async (db, ct) => await db.Products.IgnoreQueryFilters().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.ImageUrl }).ToListAsync(ct), ct))
            .ToDictionary(m => m.Id);
        return rows.Select(r =>
        {
            // A product that is gone keeps its id with a dash for a name.
            map.TryGetValue(r.ProductId, out var extra);
            return new TopProduct(
                r.ProductId,
                extra?.Name ?? "—",
                r.Amount,
                r.Qty,
                extra?.ImageUrl);
        }).ToList();
    }

    /// <summary>
    /// Net profit for the period from the reports service, under the same database
    /// concurrency limit as Q().
    /// </summary>
    private async Task<decimal> RunProfitAndLossAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // This shares the same semaphore as Q, so the report counts against the same database
        // concurrency limit.
        await _concurrentDb.WaitAsync(ct);
        try
        {
            using var scope = _scopes.CreateScope();
            var reports = scope.ServiceProvider.GetRequiredService<BusinessPlatform.Application.Reports.IReportService>();
            var report = await reports.ProfitAndLossAsync(from, to, ct);
            return report.NetProfit;
        }
        finally
        {
            _concurrentDb.Release();
        }
    }

    /// <summary>
    /// The most recent documents across kinds, with their party names and the numbers of the
    /// documents they replace.
    /// </summary>
    private async Task<IReadOnlyList<DashboardTxn>> BuildRecentAsync(
        IEnumerable<SrcDoc> docs, int take, CancellationToken ct)
    {
        // Most-recent-first across documents. Hydrate only the visible slice.
        var top = docs.OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc).Take(take).ToList();

        var partyIds = top.Where(s => s.PartyId is not null).Select(s => s.PartyId!.Value).Distinct().ToList();
        // When no party ids exist, the customer query is skipped entirely.
        var names = partyIds.Count == 0 ? new Dictionary<Guid, string>()
            : await Q(async (db, ct) => await db.PartiesForDocuments.AsNoTracking().Where(c => partyIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct), ct);

        // Bounded replacement lookup, one query per document kind.
        var replaced = new Dictionary<Guid, string>();
        // One lookup runs per document kind, bounded by the visible slice.
        foreach (var grp in top.Where(s => s.ReplacesId is not null)
            .GroupBy(s => s.DocKind)
            .Select(g => (kind: g.Key, ids: g.Select(s => s.ReplacesId!.Value).Distinct().ToList())))
        {
            var (kind, ids) = grp;
            foreach (var x in await Q((db, ct) => OpenNumbersAsync(db, ids, kind, ct), ct))
                replaced[x.Id] = x.Number;
        }

        return top.Select(s => new DashboardTxn(
            s.Id, s.DocKind, s.Date, s.Number,
            s.PartyId.HasValue && names.TryGetValue(s.PartyId.Value, out var n) ? n : "",
            s.Amount, s.CreatedAtUtc, s.Status.ToString(), s.Due, s.Online, s.Emi, s.Wholesale,
            s.ReplacesId is { } r && replaced.TryGetValue(r, out var rn) ? new DocumentLink(r, rn) : null,
            s.Method, s.DeliveryStage)).ToList();
    }

    private static int CountLow(IReadOnlyList<ProductQty> onHand, IReadOnlyList<ProductReorder> products,
        IReadOnlyList<VariantReorder> variants)
    {
        // Criticality from the variant's own ReorderLevel, falling back to its group:
        // variants are stocked and counted individually, so a variant with no level of its
        // own inherits the group's, and never borrows another variant's.
        var productLevel = products.ToDictionary(p => p.Id, p => p.ReorderLevel);
        var variantLevel = variants.ToDictionary(v => v.VariantId, v => v.ReorderLevel);
        return onHand.Count(x =>
        {
            // A variant uses its own level when it has one. Otherwise it uses its group's level,
            // and 0 if neither exists.
            var lvl = x.VariantId is { } v && variantLevel.TryGetValue(v, out var own)
                ? own
                : productLevel.GetValueOrDefault(x.ProductId, 0m);
            // Zero or negative stock and items without a positive level are not counted. Only 0 <
            // Qty ≤ level is low stock. For example, Qty 3 against level 5 counts, but Qty 0 does
            // not.
            return x.Qty > 0 && lvl > 0 && x.Qty <= lvl;
        });
    }

    private static string MaskMsisdn(string raw)
    {
        // Non-digits are dropped and null is treated as empty. Four or fewer digits are returned
        // unmasked. For example, "+1 555-0199" gives "•••••••0199".
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        return digits.Length <= 4 ? digits
            : new string('•', digits.Length - 4) + digits[^4..];
    }
}
