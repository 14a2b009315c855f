/*
 * Builds per-account day-end totals: it loads the visible accounts, sums debits and credits of
 * posted journal lines on their ledgers within the inclusive date range, and returns one row per
 * account that had movement, ordered by name. The journal-entry filter is composed into the line
 * query, so the sums are computed in the database.
 */
using System.Linq.Expressions;


using Microsoft.EntityFrameworkCore;

using BusinessPlatform.Application.Dashboard;

using BusinessPlatform.Application.Reports;

using BusinessPlatform.Domain.Accounting;

using BusinessPlatform.Domain.Common;

using BusinessPlatform.Domain.Payments;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    private async Task<IReadOnlyList<DayEndAccountRow>> DayEndAccountsAsync(DateOnly from, DateOnly to, Seller s, bool allKinds, CancellationToken ct)
    {
        var accounts = await VisibleAccounts(allKinds).Select(a => new { a.Id, a.Name, a.LedgerAccountId }).ToListAsync(ct);
        if (accounts.Count == 0) return [];
        var ledgers = accounts.Select(a => a.LedgerAccountId).Distinct().ToList();
        // Not executed here; it becomes a subquery. With no branch set, every branch counts;
        // otherwise only that branch, plus unassigned entries when _homeNull.
        var entries = _db.JournalEntries.AsNoTracking()
            .Where(j => j.IsPosted && j.Date >= from && j.Date <= to)
            .Where(j => _branch == null || j.BranchId == _branch || (_homeNull && j.BranchId == null))
            .Where(EnteredBy<JournalEntry>(s)).Select(j => j.Id);
        // Grouping by ledger makes each dictionary key unique; debits become In and credits become
        // Out.
        var moved = await _db.JournalLines.AsNoTracking()
            .Where(l => ledgers.Contains(l.AccountId) && entries.Contains(l.JournalEntryId))
            .GroupBy(l => l.AccountId)
            .Select(g => new { Ledger = g.Key, In = g.Sum(l => l.Debit), Out = g.Sum(l => l.Credit) })
            .ToDictionaryAsync(x => x.Ledger, ct);
        // Accounts without lines in range are dropped. Accounts sharing a ledger each get its full
        // totals, so two accounts on a ledger with 100 debited both show In 100.
        return accounts.Where(a => moved.ContainsKey(a.LedgerAccountId))
            .Select(a => { var m = moved[a.LedgerAccountId]; return new DayEndAccountRow(a.Id, a.Name, m.In, m.Out); })
            .OrderBy(r => r.Name, StringComparer.CurrentCulture).ToList();
    }
}
