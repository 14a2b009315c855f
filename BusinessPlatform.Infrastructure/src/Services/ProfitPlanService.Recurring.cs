/*
 * Lists the recurring expenses that apply to a given month, optionally for one branch, and flags
 * whether each one has already posted. A single query joins each expense to its financial account,
 * and the rows are then mapped in memory to plan records.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Planning;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProfitPlanService : Application.Planning.IProfitPlanService
{
    /// <summary>
    /// Returns an empty list when nothing matches.
    /// </summary>
    public async Task<List<PlanRecurringDto>> RecurringAsync(
        DateOnly month, Guid? branch, CancellationToken ct)
    {
        // The account's soft-delete filter is bypassed, so expenses on deleted accounts still
        // appear. A null EndMonth means open-ended. A null branch means every branch. An expense
        // without its own branch takes its account's branch.
        var rows = await _db.RecurringExpenses.AsNoTracking()
                .Join(_db.FinancialAccounts.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking(),
                    r => r.FinancialAccountId,
                    a => a.Id,
                    (r, a) => new { r, a })
                .Where(x => !x.r.IsDeleted
                    && x.r.IsActive
                    && x.r.StartMonth <= month
                    && (x.r.EndMonth == null || x.r.EndMonth >= month)
                    && (branch == null || (x.r.BranchId ?? x.a.BranchId) == branch))
                .OrderBy(x => x.r.DayOfMonth).ThenBy(x => x.r.Name)
                .Select(x => new { x.r.Id, x.r.Name, x.r.Amount,
                    x.r.DayOfMonth, x.r.AutoPost, x.r.NextDueDate })
                .ToListAsync(ct);
        // Mapping to the record runs in memory after the query, not inside the SQL projection.
        // Once this month's charge has posted, the next due date has moved on past the month.
        return rows.Select(row => new PlanRecurringDto(
                row.Id, row.Name, row.Amount,
                row.DayOfMonth, row.AutoPost, row.NextDueDate >= month.AddMonths(1))).ToList();
    }
}
