/*
 * Summarises cashbook entries for a date range and seller: the database groups them by kind and
 * category, category names are fetched separately, and per-kind lists plus totals form the result.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    private async Task<DayEndCashbook> DayEndCashbookAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
    {
        // With no branch set every entry passes; otherwise the branch must match, or be null when
        // _homeNull holds. Both dates are inclusive and each amount includes tax.
        var rows = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(e => e.Status != DocumentStatus.Cancelled && e.Date >= from && e.Date <= to)
            .Where(EnteredBy<CashbookEntry>(s))
            .GroupBy(e => new { e.Kind, e.CategoryId })
            .Select(g => new { g.Key.Kind, g.Key.CategoryId, Count = g.Count(), Amount = g.Sum(e => e.Amount + e.TaxAmount) })
            .ToListAsync(ct);

        var ids = rows.Select(r => r.CategoryId).Distinct().ToList();
        // The lookup is skipped when nothing matched; soft-deleted categories are read too, so
        // their entries keep a name.
        var names = ids.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.CashbookCategories.IgnoreQueryFilters(["SoftDelete"])
                .AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Largest amounts come first, with category id breaking ties for a stable order; unknown
        // categories get an empty name.
        List<DayEndCategoryAmount> Of(CashbookKind k) => rows.Where(r => r.Kind == k)
            .OrderByDescending(r => r.Amount).ThenBy(r => r.CategoryId)
            .Select(r => new DayEndCategoryAmount(names.GetValueOrDefault(r.CategoryId, ""), r.Count, r.Amount)).ToList();

        var income = Of(CashbookKind.Income);
        var expense = Of(CashbookKind.Expense);
        return new DayEndCashbook(expense.Sum(x => x.Amount), income.Sum(x => x.Amount), expense, income);
    }

}
