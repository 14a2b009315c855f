/*
 * Builds a month-by-month profit history for up to six months before the plan month, pairing
 * ledger totals with the branch's stored profit targets. Targets are loaded in one query, then
 * each month's ledger rows are filtered in memory.
 */
using BusinessPlatform.Application.Planning;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProfitPlanService : IProfitPlanService
{
    private async Task<List<PlanMonthHistoryDto>> HistoryAsync(
        DateOnly first, DateOnly thisMonth, List<DayLedger> ledger, Guid? branch, CancellationToken ct)
    {
        var from = first.AddMonths(-6);
        var targets = await _db.ProfitTargets.AsNoTracking()
            .Where(t => t.Month >= from && t.Month < first && t.BranchId == branch)
            .Select(t => new { t.Month, t.TargetProfit })
            .ToListAsync(ct);

        var history = new List<PlanMonthHistoryDto>();
        var cursor = from;
        // The loop stops at the earlier of the plan month and the current month, so the current
        // month is never included. Example: with the plan month in July and the current month in
        // May, it covers January to April.
        while (cursor < first && cursor < thisMonth)
        {
            var end = cursor.AddMonths(1);
            // The end bound is exclusive, so a day dated the first of the next month counts there.
            var inM = ledger.Where(l => l.Date >= cursor && l.Date < end)
                .ToList();
            // If a month has more than one target row, the first one returned is used.
            var target = targets.FirstOrDefault(t => t.Month == cursor)?.TargetProfit;
            // A month with neither ledger rows nor a target is skipped, so the list can hold fewer
            // than six months. A month with only a target reports zero sales and zero profit.
            if (inM.Count > 0 || target is not null)
            {
                decimal monthProfit = inM.Sum(NetOf);
                var monthSales = inM.Sum(l => l.Sales);
                var denominator = target;
                // Progress is the month's net profit over its target; with no target, or a target of
                // zero or below, it stays null. Example: 1,250 earned against 4,000 gives 31.3.
                decimal? pct = denominator is > 0
                    ? Math.Round(monthProfit / denominator.Value * 100, 1, MidpointRounding.AwayFromZero)
                    : null;

                history.Add(new PlanMonthHistoryDto(
                    Month: MonthKey(cursor),
                    Sales: monthSales,
                    NetProfit: monthProfit,
                    TargetProfit: target,
                    ProfitPercent: pct));
            }
            cursor = cursor.AddMonths(1);
        }

        return history;
    }
}
