/*
 * Serves the owner and manager dashboard cards by wrapping each uncached computation in a
 * tenant-scoped cache. Each public card method scopes the branch first, then builds a key from the
 * card name, business id, the tenant's version stamp, the branch and a date or flag suffix.
 * Replacing the version stamp therefore orphans every card entry at once. Month compare splits
 * into a current half on the card cache and a past half on its own longer-lived key. Without a
 * tenant, every computation runs directly with no caching.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Inventory;

namespace BusinessPlatform.Infrastructure.Services;

// The owner/manager cards. Each card rides the 10-minute tenant-version cache.
public sealed partial class DashboardService : IDashboardService
{
    private static readonly TimeSpan SummaryTtl = TimeSpan.FromMinutes(5);

    // Version stamp per tenant; a new stamp drops every cached card at once.
    private static readonly TimeSpan VersionTtl = TimeSpan.FromHours(6);
    private static readonly SemaphoreSlim _concurrentDb = new(4, 4);
    private static readonly TimeSpan OwnerCardTtl = TimeSpan.FromMinutes(10);
    // History half of month-compare: past months are settled, so they are cached longer.
    private static readonly TimeSpan PastWindowTtl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The version stamp is the first 8 hex characters of a fresh GUID, cached for 6 hours. When it
    /// expires, a new stamp yields new keys, and old entries simply age out on their 10-minute TTL.
    /// </summary>
    private async Task<T> OwnerCachedAsync<T>(string card, string suffix, Func<CancellationToken, Task<T>> compute, CancellationToken ct)
    {
        // Without a tenant there is no business id to key on, so caching is skipped entirely.
        if (!_tenant.HasTenant) return await compute(ct);
        var v = await _cache.GetOrSetAsync(TenantCacheKeys.Version(_tenant.BusinessId),
            VersionTtl, _ => Task.FromResult(Guid.NewGuid().ToString("N")[..8]), ct);
        return await _cache.GetOrSetAsync($"owner:{card}:{_tenant.BusinessId:N}:{v}:b{_branch:N}:{suffix}",
            OwnerCardTtl, compute, ct);
    }

    // ────────── 1. Month compare ──────────
    public async Task<MonthCompare> MonthCompareAsync(DateOnly asOf, CancellationToken ct)
    {
        // Must run before any key is built, because _branch is read inside the cache key and the
        // queries.
        await ScopeBranchAsync(ct);
        var w = MonthWindows.For(asOf);
        // The "now" half rides the card cache (suffix = the business date).
        var current = OwnerCachedAsync<PeriodFigures>("month-now", $"{asOf:yyyyMMdd}",
            token => FiguresAsync(w.ThisFrom, w.ThisTo, token), ct);
        // The past windows are settled history, so they ride the longer cache.
        Func<CancellationToken, Task<PastWindows>> past = async token => new PastWindows(
            await FiguresAsync(w.LastFrom, w.LastSoFarTo, token),
            await FiguresAsync(w.LastFrom, w.LastTo, token),
            await FiguresAsync(w.YearAgoFrom, w.YearAgoTo, token));
        // This key carries no version stamp, so a version change does not drop it. It lasts until
        // its 30-minute TTL.
        var prior = await (_tenant.HasTenant
            ? _cache.GetOrSetAsync(
                $"owner:month-past:{_tenant.BusinessId:N}:b{_branch:N}:{asOf:yyyyMMdd}",
                PastWindowTtl, past, ct)
            : past(ct));
        // The current figures task was started before the past windows were awaited. Awaiting it
        // only now lets both halves overlap.
        return new(await current, prior.LastSoFar, prior.LastFull, prior.YearAgo);
    }

    private async Task<PeriodFigures> FiguresAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The aggregates start together and are awaited in turn.
        var salesT = Q((c, t) => SalesEarnedAsync(c, from, to, t), ct);
        var returnsT = Q((c, t) => SalesReturnNetAsync(c, from, to, t), ct);
        // Cancelled entries are excluded and both date bounds are inclusive. The nullable cast
        // makes an empty set sum to null, which becomes 0.
        var expenseT = Q(async (c, t) => await c.CashbookEntries.Where(x => x.Kind == CashbookKind.Expense && x.Status != DocumentStatus.Cancelled
                && x.Date >= from && x.Date <= to && (_branch == null || x.BranchId == _branch))
            .SumAsync(x => (decimal?)(x.Amount + x.TaxAmount), t) ?? 0m, ct);
        var profitT = RunProfitAndLossAsync(from, to, ct);
        // Net sales is earned sales minus net returns, for example 1200 - 200 = 1000.
        return new PeriodFigures(from, to, await salesT - await returnsT, await profitT, await expenseT);
    }

    // ────────── 3. Pay this week ──────────
    public async Task<PayThisWeek> PayThisWeekAsync(DateOnly asOf, bool withCash, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        // The withCash flag is part of the suffix, so the variants with and without cash cache
        // separately.
        return await OwnerCachedAsync("pay-week", $"{asOf:yyyyMMdd}:{(withCash ? 1 : 0)}",
            token => PayThisWeekUncached(asOf, withCash, token), ct);
    }

    // ────────── 4. Received this week ──────────
    public async Task<ReceivedThisWeek> ReceivedThisWeekAsync(DateOnly asOf, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        return await OwnerCachedAsync("received-week", asOf.ToString("yyyyMMdd"),
            token => ReceivedThisWeekUncached(asOf, token), ct);
    }

    // ────────── 5. Staff watch ──────────
    public async Task<StaffWatch> StaffWatchAsync(DashboardPeriod period, bool withDrawers, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var from = period.From;
        var to = period.To;
        // The key covers the full date range plus the drawer flag, so each period and variant gets
        // its own entry.
        return await OwnerCachedAsync("staff", $"{from:yyyyMMdd}-{to:yyyyMMdd}:{(withDrawers ? 1 : 0)}",
            token => StaffWatchUncached(from, to, withDrawers, token), ct);
    }

    private Task<List<UserDrawer>> DrawerDifferencesAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => Q((c, t) => new DrawerGapScope { from = from, to = to, service = this }.LoadUserDrawersAsync(c, t), ct);

    public async Task<CostUpReport> CostUpAsync(DateOnly asOf, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        return await OwnerCachedAsync("cost-up", $"{asOf:yyyyMMdd}",
            token => CostUpUncached(asOf, token), ct);
    }

    /// <summary>
    /// Pairs with v &lt;= 0 are dropped so the division never hits zero. For (10,8), (0,5), (4,5):
    /// 0.2 and 0.25 average to 0.225. If no pair remains, the result is 0.
    /// </summary>
    internal static double MeanRelativeError(IEnumerable<(double v, double b)> xs)
    {
        var xs2 = xs.Where(x => x.v > 0).ToList();
        return xs2.Count == 0 ? 0 : xs2.Average(x => Math.Abs(x.v - x.b) / x.v);
    }

    /// <summary>
    /// A null-aware maximum: (null, t) gives t, (t1, null) gives t1. When the two values are equal,
    /// b is returned.
    /// </summary>
    internal static DateTimeOffset? LaterOf(DateTimeOffset? a, DateTimeOffset? b) => a == null ? b : b == null || a > b ? a : b;

    private sealed record ProductQty(Guid ProductId, Guid? VariantId, decimal Qty);
    private sealed record ProductReorder(Guid Id, decimal ReorderLevel);
    private sealed record VariantReorder(Guid VariantId, decimal ReorderLevel);
    private sealed record DayAmount(DateOnly Date, decimal Amount);
    private sealed record CashDay(DateOnly Date, decimal In, decimal Out);
    private sealed record MonthAmount(int Year, int Month, decimal Amount);
    private sealed partial record ProdAgg(Guid ProductId, decimal Amount, decimal Qty);
}
