/*
 * Builds a per-category income or expense report for a date window from cash-book entries.
 * CategorySummaryAsync first totals the non-cancelled entries by category. It then corrects those
 * totals with CancelledCashbookAcrossAsync, which finds cancelled entries whose journal reversal
 * falls on the other side of a window edge. Both methods read the _branch field when filtering,
 * after ScopeBranchAsync has been awaited.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>Revenue or expense broken down by cash-book category.</summary>
    public async Task<CategoryReport> CategorySummaryAsync(bool expense, DateOnly from, DateOnly to, CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        var kind = expense ? CashbookKind.Expense : CashbookKind.Income;

        // Cancelled entries are left out here entirely, and cancellations that cross the window
        // edges are added back or subtracted below.
        var live = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(e => e.Date >= from && e.Date <= to && e.Kind == kind && e.Status != DocumentStatus.Cancelled)
            .GroupBy(e => e.CategoryId)
            .Select(g => new { CategoryId = g.Key, Count = g.Count(), Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var names = await _db.CashbookCategories.AsNoTracking()
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var byCategory = live.ToDictionary(x => x.CategoryId, x => (Count: x.Count, Amount: x.Amount));
        foreach (var x in await CancelledCashbookAcrossAsync(from, to, kind, ct))
        {
            // A category with no live entries starts from (0, 0).
            var (count, amount) = byCategory.GetValueOrDefault(x.CategoryId);
            var inRange = x.Date >= from && x.Date <= to;
            // An entry dated in the window but reversed after it still counts as live, so it adds
            // one to the count and adds its amount. An entry dated earlier but reversed inside the
            // window subtracts its amount and leaves the count unchanged. Example: a category has
            // 2 live entries totalling 300. A 50 entry dated in the window and reversed later
            // makes it 3 and 350. A 20 entry dated earlier and reversed inside the window then
            // makes it 3 and 330.
            byCategory[x.CategoryId] = (count + (inRange ? 1 : 0), amount + (inRange ? x.Amount : -x.Amount));
        }

        // Categories without a name get a dash, and rows are ordered from the largest amount down.
        var rows = byCategory
            .Select(kv => new CategoryAggRow(kv.Key, names.GetValueOrDefault(kv.Key, "—"), kv.Value.Count, kv.Value.Amount))
            .OrderByDescending(r => r.Amount)
            .ToList();

        return new CategoryReport(from, to, kind.ToString(), rows, rows.Sum(r => r.Amount));
    }

    /// <summary>
    /// Cancelled cash-book entries of one kind whose cancellation straddles the window: dated in
    /// it but cancelled after it (still live for the window), or dated before it and cancelled
    /// within it (taken back in the window). A cancellation is the reversal of the entry's journal.
    /// </summary>
    private async Task<List<CancelledCashbook>> CancelledCashbookAcrossAsync(DateOnly from, DateOnly to, CashbookKind kind, CancellationToken ct)
    {
        // Pairs each reversal journal with the journal it reverses, giving the source document id
        // and the reversal date.
        var reversals = from r in _db.JournalEntries.AsNoTracking()
                        join s in _db.JournalEntries.AsNoTracking() on r.ReversesJournalEntryId equals (Guid?)s.Id
                        where r.IsReversal && s.SourceDocumentId != null
                        select new { Id = s.SourceDocumentId!.Value, r.Date };
        // The cancellation date is the earliest reversal of that entry, and entries with no
        // reversal are dropped.
        var rows = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(e => e.Kind == kind && e.Status == DocumentStatus.Cancelled)
            .Select(e => new { e, On = reversals.Where(v => v.Id == e.Id).Min(v => (DateOnly?)v.Date) })
            .Where(x => x.On != null && ((x.e.Date >= from && x.e.Date <= to && x.On > to) || (x.e.Date < from && x.On >= from && x.On <= to)))
            .ToListAsync(ct);
        var categoryIds = rows.Select(x => x.e.CategoryId).Distinct().ToList();
        // Bypasses the global query filters so that categories filtered out of the context still
        // supply a name.
        var categories = await _db.CashbookCategories.IgnoreQueryFilters().AsNoTracking().Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var partyIds = rows.Where(x => x.e.PartyId != null).Select(x => x.e.PartyId!.Value).Distinct().ToList();
        var parties = await _db.PartiesForDocuments.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // A missing number or a missing party name becomes an empty string.
        return rows.Select(x => new CancelledCashbook(x.e.Id, x.e.Kind, x.e.CategoryId, x.e.Date, x.e.Number ?? "", x.e.PartyId,
                x.e.Amount, x.e.TaxAmount, x.On!.Value, categories.GetValueOrDefault(x.e.CategoryId, "—"),
                x.e.PartyId is { } p ? parties.GetValueOrDefault(p, "") : ""))
            .ToList();
    }
}
