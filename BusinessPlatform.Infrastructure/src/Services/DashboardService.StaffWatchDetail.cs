/*
 * Builds one staff member's activity detail for a period and the dashboard summary. The detail
 * loads sales invoices, cancelled invoices and returns concurrently, then resolves the distinct
 * party names across all three and the user's display name before shaping the result. The summary
 * overlaps the user's own performance query with the shared summary.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : BusinessPlatform.Application.Dashboard.IDashboardService
{
    /// <inheritdoc />
    public async Task<StaffWatchDetail> StaffWatchDetailAsync(
        DashboardPeriod period, Guid userId, CancellationToken ct = default)
    {
        await ScopeBranchAsync(ct);
        var (from, to) = (period.From, period.To);
        // The inclusive day range is read at a fixed +06:00 offset and becomes a half-open UTC
        // range. Local midnight at +06:00 is 18:00 UTC on the previous day.
        var startUtc = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        // The end is midnight after `to`, so the whole last day is included.
        var endUtc = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        // The three lists load side by side, each on its own context.
        var salesTask = Q((c, t) => LoadRecentInvoicesAsync(c, userId, from, to, t), ct);
        // Only the cancelled list is filtered by these UTC instants; the other two take the plain
        // dates.
        var cancelledTask = Q((c, t) => LoadCancelledInvoicesAsync(c, userId, startUtc, endUtc, t), ct);
        var returnsTask = Q((c, t) => LoadRecentReturnsAsync(c, userId, from, to, t), ct);
        var sales = await salesTask;
        var cancelled = await cancelledTask;
        var returns = await returnsTask;
        var names = new PartyNameScope
        {
            partyIds = sales.Concat(cancelled).Concat(returns).Select(x => x.PartyId).Distinct().ToList(),
        };
        // When there are no documents, the name query is skipped and `parties` keeps its default.
        if (names.partyIds.Count > 0) names.parties = await Q(names.LoadPartyNamesAsync, ct);
        string userName;
        // A separate scope is used for the directory lookup and disposed afterwards. An id with no
        // name falls back to "—".
        using (var userScope = _scopes.CreateScope())
            userName = (await userScope.ServiceProvider.GetRequiredService<BusinessPlatform.Application.Abstractions.IUserDirectory>()
                .GetDisplayNamesAsync([userId], ct)).GetValueOrDefault(userId, "—");
        return new StaffWatchDetail(userId, userName, from, to,
            sales.Select(names.ToWatchDocWithTotal).ToList(),
            cancelled.Select(names.ToWatchDoc).ToList(),
            returns.Select(names.ToOtherWatchDoc).ToList());
    }

    /// <inheritdoc />
    public async Task<DashboardSummary> SummaryAsync(
        DashboardPeriod period, DateOnly asOf, DashboardScope scope, CancellationToken ct = default)
    {
        await ScopeBranchAsync(ct);
        // This is not awaited yet, so it runs alongside the shared summary.
        var mine = scope.MyBook ? MyPerformanceAsync(asOf, ct) : null;
        var shared = await SharedSummaryAsync(period, asOf, scope, ct);
        // `Mine` is replaced only when `MyBook` requested it.
        return mine is null ? shared : shared with { Mine = await mine };
    }
}
