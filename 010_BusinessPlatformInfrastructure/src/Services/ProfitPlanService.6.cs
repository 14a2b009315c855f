using BusinessPlatform.Application.Planning;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProfitPlanService : IProfitPlanService
{
    private async Task<List<PlanMonthHistoryDto>> MonthHistoryAsync(
        DateOnly first, Guid? branch, List<DayLedger> ledger, DateOnly thisMonth, CancellationToken ct)
    {
        var from = first.AddMonths(-6);
        // A null branch matches only targets stored without a branch.
        var targets = await _db.ProfitTargets.AsNoTracking()
            .Where(t => t.Month >= from && t.Month < first && t.BranchId == branch)
            .Select(t => new { t.Month, t.TargetProfit })
            .ToListAsync(ct);

        var history = new List<PlanMonthHistoryDto>();
        var cursor = from;
        // Walks the six months before first, and also stops at thisMonth so the current month is
        // never reported.
        while (cursor < first && cursor < thisMonth)
        {
            var end = cursor.AddMonths(1);
            var inM = ledger.Where(l => l.Day >= cursor && l.Day < end)
                .ToList();
            var target = targets.FirstOrDefault(t => t.Month == cursor)?.TargetProfit;
            // Months with no ledger rows and no target are skipped, so the result can hold fewer
            // than six entries.
            if (inM.Count > 0 || target is not null)
            {
                decimal monthProfit = inM.Sum(l => l.Sales - l.Cost - l.Expense);
                var monthWithdrawn = inM.Sum(l => l.Withdrawal);
                var denominator = target;
                // Progress is withdrawals over the month's target; with no target, or a target of
                // zero or below, it stays null. Example: 1,250 withdrawn against 4,000 gives 31.3.
                decimal? pct = denominator is > 0
                    ? Math.Round(monthWithdrawn / denominator.Value * 100, 1, MidpointRounding.AwayFromZero)
                    : null;

                history.Add(new PlanMonthHistoryDto(
                    MonthKey: MonthKey(cursor),
                    Profit: monthProfit,
                    Withdrawn: monthWithdrawn,
                    TargetProfit: target,
                    ProgressPercent: pct));
            }
            cursor = cursor.AddMonths(1);
        }

        return history;
    }
}
