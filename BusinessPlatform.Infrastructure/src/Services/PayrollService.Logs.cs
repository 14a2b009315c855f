using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// Returns earned bonus per employee id; the dictionary is empty when no target closes in the
    /// month.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> SalesCommissionForPeriodAsync(
        int year, int month, CancellationToken ct = default)
    {
        // Covers the whole calendar month: for year 2024, month 2 the window is 1 Feb to 29 Feb,
        // and both ends are inclusive below.
        var periodStart = new DateOnly(year, month, 1);
        var periodEnd = periodStart.AddMonths(1).AddDays(-1);

        // A target is picked by the month its end date falls in, so each target pays out once, in
        // the month it closes.
        var targets = await _db.SalesTargets.AsNoTracking()
            .Where(t => t.IsActive && t.CommissionMode != SalesCommissionMode.None
                        && t.CommissionPercent > 0
                        && t.EndDate >= periodStart && t.EndDate <= periodEnd)
            .ToListAsync(ct);

        if (targets.Count == 0) return new Dictionary<Guid, decimal>();

        // Sellers and the span of time the targets cover — one trip for all of them.
        var sellers = targets.Select(t => t.EmployeeId).Distinct().ToList();
        // One load from the earliest start to the latest end serves every target; each target then
        // slices out its own window.
        var earliest = targets.Min(t => t.StartDate);
        var latest = targets.Max(t => t.EndDate);

        var sales = await SellerSales.LoadAsync(_db, sellers, earliest, latest, ct);

        var posted = new Dictionary<Guid, decimal>();
        foreach (var target in targets)
        {
            // Only the sales inside this target's window earn its bonus — so a
            // yearly target counts the year's sales rather than just December's.
            var (sold, discounts) = sales.For(target.EmployeeId, target.StartDate, target.EndDate);
            var earned = SalesCommission.Earned(target.CommissionMode, target.CommissionPercent,
                target.TargetAmount, sold);

            // Zero or negative means the target was missed, and such targets are left out of the
            // result rather than stored as zero.
            if (earned <= 0) continue; // shortfall

            // A seller with several targets closing this month gets their bonuses summed.
            posted[target.EmployeeId] = posted.GetValueOrDefault(target.EmployeeId) + earned;
        }

        return posted;
    }
}
