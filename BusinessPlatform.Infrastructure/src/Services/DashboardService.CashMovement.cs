/*
 * Totals a day's cash inflow and outflow from journal lines posted to the ledger accounts behind
 * financial accounts, limited to the current branch when one is set. The cash ledger ids are
 * loaded first, then an equity filter and a reversed-entry filter are built as deferred queries
 * and composed into one journal-line query. That query nets each qualifying entry into one delta,
 * and the deltas are split by sign.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// With no branch set, every financial account counts; otherwise the branch's own accounts and
    /// those with no branch count.
    /// </summary>
    async Task<(decimal In, decimal Out)> GetCashMovementAsync(AppDbContext db, DateOnly day, CancellationToken ct)
    {
        // Ledger accounts behind the branch's financial accounts (plus shared ones).
        var cashIds = await db.FinancialAccounts.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || x.BranchId == null)
            .Select(a => a.LedgerAccountId).ToListAsync(ct);
        // No cash ledger accounts means no line can match, so the query is skipped.
        if (cashIds.Count == 0) return (0m, 0m);
        // Not materialized here; this and the reversed-entry query run as subqueries inside the
        // journal-line query below.
        var notTrading = db.Accounts.AsNoTracking()
            .Where(a => a.Type == AccountType.Equity || a.ControlType == ControlAccountType.OpeningBalanceEquity)
            .Select(a => a.Id);
        // A reversed entry and its reversal both drop out of the day's movement.
        var reversed = db.JournalEntries.AsNoTracking()
            .Where(r => r.IsReversal && r.ReversesJournalEntryId != null)
            .Select(r => r.ReversesJournalEntryId!.Value);
        // Net cash change per entry; entries touching equity/retained earnings and
        // agent float movements on the same cash account are not trading cash.
        var deltas = await db.JournalLines.AsNoTracking()
            .Where(x => _branch == null
                || db.JournalEntries.Any(j => j.Id == x.JournalEntryId
                    && (j.BranchId == _branch
                        || (_homeNull && (j.BranchId == null || !db.Branches.Any(b => b.Id == j.BranchId))))))
            .Where(l => cashIds.Contains(l.AccountId)
                && l.JournalEntry.Date == day
                && !l.JournalEntry.IsReversal
                && !reversed.Contains(l.JournalEntryId)
                && !db.JournalLines.Any(o => o.JournalEntryId == l.JournalEntryId && notTrading.Contains(o.AccountId))
                && !db.AgentTransactions.Any(a => a.Id == l.JournalEntry.SourceDocumentId
                    && db.FinancialAccounts.Any(f => f.Id == a.FloatAccountId && f.LedgerAccountId == l.AccountId)))
            .GroupBy(l => l.JournalEntryId)
            .Select(g => g.Sum(x => x.Debit - x.Credit)).ToListAsync(ct);
        // Each entry lands on one side only; deltas of 100, -40 and 0 give In 100 and Out 40.
        decimal inflow = 0m, outflow = 0m;
        foreach (var n in deltas)
        {
            if (n > 0m) inflow += n; else if (n < 0m) outflow += -n;
        }
        return (inflow, outflow);
    }
}
