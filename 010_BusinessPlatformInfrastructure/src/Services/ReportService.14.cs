using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>Revenue or expense broken down by cash-book category.</summary>
    public async Task<CategoryReport> CategoryReportAsync(DateOnly from, DateOnly to, bool expense, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var kind = expense ? CashbookKind.Expense : CashbookKind.Income;

        // Cancelled entries are left out here and folded in below, so none is counted twice.
        var live = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(e => e.Date >= from && e.Date <= to && e.Kind == kind && e.Status != CashbookStatus.Cancelled)
            .GroupBy(e => e.CategoryId)
            .Select(g => new { CategoryId = g.Key, Count = g.Count(), Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var names = await _db.CashbookCategories.AsNoTracking()
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var byCategory = live.ToDictionary(x => x.CategoryId, x => (Count: x.Count, Amount: x.Amount));
        foreach (var x in await CancelledCashbookAcrossAsync(from, to, kind, ct))
        {
            // A category with only cancelled entries starts from a zero count and amount.
            var (count, amount) = byCategory.GetValueOrDefault(x.CategoryId);
            var inRange = x.Date >= from && x.Date <= to;
            // A cancelled entry dated inside the range adds one to the count and its amount; one
            // dated outside only subtracts its amount, so a category's total can go negative.
            byCategory[x.CategoryId] = (count + (inRange ? 1 : 0), amount + (inRange ? x.Amount : -x.Amount));
        }

        var rows = byCategory
            .Select(kv => new CategoryAggRow(kv.Key, names.GetValueOrDefault(kv.Key, "—"), kv.Value.Count, kv.Value.Amount))
            .OrderByDescending(r => r.Amount)
            .ToList();

        // The grand total is the sum of the adjusted rows.
        return new CategoryReport(from, to, kind.ToString(), rows, rows.Sum(r => r.Amount));
    }
}
