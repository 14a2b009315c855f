/*
 * Reads one day of a financial account's ledger activity: the balance carried into the day and the
 * journal entries that moved it. Journal lines on the account's ledger account are joined to their
 * entries once, and that join feeds three queries: the opening-balance lines, the net movement
 * before the date, and the day's lines netted per entry.
 */
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    private async Task<DayRead> ReadDayAsync(FinancialAccount acc, DateOnly date, bool isToday, CancellationToken ct = default)
    {
        var ledger = acc.LedgerAccountId;
        var lines = from jl in _db.JournalLines.AsNoTracking()
                    join je in _db.JournalEntries.AsNoTracking() on jl.JournalEntryId equals je.Id
                    where jl.AccountId == ledger
                    select new { jl, je };

        // Opening lines are those whose entry has no source document type and whose source id is
        // this account; when any exist, their net replaces acc.OpeningBalance.
        var openLines = await lines
            .Where(x => x.je.SourceDocumentType == null && x.je.SourceDocumentId == acc.Id)
            .Select(x => x.jl.Debit - x.jl.Credit)
            .ToListAsync(ct);
        var opening = openLines.Count > 0 ? openLines.Sum() : acc.OpeningBalance;

        // Net movement before the date, leaving out the opening lines so they are not counted
        // twice.
        var prior = await lines
            .Where(x => x.je.Date < date && !(x.je.SourceDocumentType == null && x.je.SourceDocumentId == acc.Id))
            .SumAsync(x => x.jl.Debit - x.jl.Credit, ct);

        // For today, entries dated after the date are included too; each entry's lines collapse to
        // one debit-minus-credit net.
        var rows = await lines
            .Where(x => (isToday ? x.je.Date >= date : x.je.Date == date) && !(x.je.SourceDocumentType == null && x.je.SourceDocumentId == acc.Id))
            .GroupBy(x => new { x.je.Id, x.je.Date, x.je.Number, x.je.Memo, x.je.SourceDocumentType, x.je.SourceDocumentId, x.je.PostedAtUtc, x.je.IsReversal, x.je.CreatedByUserId })
            .Select(g => new { g.Key.Id, g.Key.Date, g.Key.Number, g.Key.Memo, g.Key.SourceDocumentType, g.Key.SourceDocumentId, g.Key.PostedAtUtc, g.Key.IsReversal, g.Key.CreatedByUserId, Net = g.Sum(x => x.jl.Debit - x.jl.Credit) })
            .ToListAsync(ct);
        // Entries netting within 0.0001 of zero are dropped, such as a debit and a credit of 50
        // each on this account.
        var entries = rows
            .Where(r => Math.Abs(r.Net) > 0.0001m)
            .Select(r => new Entry(r.Id, r.Date, r.PostedAtUtc, r.Number, r.Memo, r.SourceDocumentType, r.SourceDocumentId, r.IsReversal, r.CreatedByUserId, r.Net))
            .OrderBy(e => e.Date).ThenBy(e => e.At).ThenBy(e => e.Number)
            .ToList();
        // The opening balance plus earlier movement gives the balance at the start of the day.
        return new DayRead(opening + prior, entries);
    }
}
