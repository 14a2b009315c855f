/*
 * Collects the dates marked closed in one branch's monthly profit targets over a month range,
 * turning each month's stored day numbers into calendar dates.
 */
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Domain.Planning;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Ежемесячный план прибыли.</summary>
public sealed partial class ProfitPlanService : IProfitPlanService
{
    /// <summary>Закрытые дни (ClosedDays) из месяцев плана, начиная с месяца <paramref name="from"/> и до <paramref name="before"/>.</summary>
    private async Task<HashSet<DateOnly>> ClosedDatesAsync(DateOnly from, DateOnly before, Guid? branch, CancellationToken ct)
    {
        // Rounds from down to the 1st, so a mid-month start like 15 March still matches the March
        // target row.
        var fromMonth = new DateOnly(from.Year, from.Month, 1);
        // The before bound is exclusive, and rows without ClosedDays are skipped; only the two
        // needed columns are read.
        var rows = await _db.ProfitTargets.AsNoTracking()
            .Where(t => t.Month >= fromMonth && t.Month < before && t.ClosedDays != null && t.BranchId == branch)
            .Select(t => new { t.Month, t.ClosedDays })
            .ToListAsync(ct);
        var set = new HashSet<DateOnly>();
        foreach (var r in rows)
            foreach (var day in ParseDays(r.ClosedDays, DateTime.DaysInMonth(r.Month.Year, r.Month.Month)))
                set.Add(r.Month.AddDays(day - 1));
        return set;
    }
}
