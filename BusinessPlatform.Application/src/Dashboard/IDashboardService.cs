using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// Read-only aggregations behind the dashboard and the Report Centre. Nothing here
/// writes, posts, or reconciles.
///
/// The summary methods take a <see cref="DashboardScope"/> carrying the caller's view
/// permissions and branch scope.
/// </summary>
public interface IDashboardService
{
    /// <summary>
    /// Everything the dashboard needs in one round.
    /// </summary>
    /// <param name="asOf">The reference day — "today" of the caller's store.</param>
    /// <param name="scope">The caller's permissions and branch scope.</param>
    /// <param name="ct">Cancels the read.</param>
    Task<DashboardSummary> SummaryAsync(
        DateOnly asOf, DashboardScope scope, CancellationToken ct);

    /// <inheritdoc cref="SummaryAsync(DateOnly, DashboardScope, CancellationToken)" />
    /// <param name="period">Day, week, month, year, or custom range.</param>
    Task<DashboardSummary> SummaryAsync(
        DashboardPeriod period, DateOnly asOf, DashboardScope scope, CancellationToken ct);

    /// <summary>
    /// The cashflow chart — the series the dashboard charts.
    /// </summary>
    /// <param name="range">Which stretch to chart (last 7 / last 15 days / this month / this year).</param>
    /// <param name="asOf">The day the range is anchored on.</param>
    /// <param name="ct">Cancels the read.</param>
    Task<CashflowSeries> CashflowAsync(CashflowRange range, DateOnly asOf, CancellationToken ct);

    /// <summary>
    /// This month so far against the same days of the previous month.
    /// </summary>
    /// <param name="asOf">The day that bounds "so far" in both months.</param>
    /// <param name="ct">Cancels the read.</param>
    Task<MonthCompare> MonthCompareAsync(DateOnly asOf, CancellationToken ct);

    /// <summary>
    /// The payables schedule: the unpaid supplier installments due this week.
    /// </summary>
    /// <param name="asOf">The day the week runs through.</param>
    /// <param name="withCash">Whether the caller may see cash figures.</param>
    /// <param name="ct">Cancels the read.</param>
    Task<PayThisWeek> PayThisWeekAsync(DateOnly asOf, bool withCash, CancellationToken ct);

    /// <summary>
    /// The receivables twin of <see cref="PayThisWeekAsync"/>: the unpaid customer-sales
    /// installments due this week.
    /// </summary>
    Task<ReceivedThisWeek> ReceivedThisWeekAsync(DateOnly asOf, CancellationToken ct);

    /// <summary>
    /// Active cashiers with their shift figures and voucher outflows, for the
    /// dashboard's staff-watch card.
    /// </summary>
    /// <param name="ct">Cancels the read.</param>
    /// <param name="period">The window the sales and outflow figures are totalled
    /// over.</param>
    /// <param name="withDrawers">Whether to show cash-in-drawer figures.</param>
    Task<StaffWatch> StaffWatchAsync(
        DashboardPeriod period, bool withDrawers, CancellationToken ct);

    /// <summary>
    /// One staff member's figures behind the staff-watch card, over
    /// <paramref name="period"/>.
    /// </summary>
    Task<StaffWatchDetail> StaffWatchDetailAsync(
        DashboardPeriod period, Guid userId, CancellationToken ct);

    /// <summary>
    /// The Cost-up report for the dashboard's "Normal price &amp; cost-up".
    /// <para>Permission-agnostic: the API gates.</para>
    /// </summary>
    /// <param name="asOf">The reference day.</param>
    /// <param name="ct">Cancels the read.</param>
    Task<CostUpReport> CostUpAsync(DateOnly asOf, CancellationToken ct);

}
