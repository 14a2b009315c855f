/*
 * Builds a general ledger report for one account over an inclusive date range, or returns null
 * when the account does not exist. An opening balance is summed from all earlier lines, then the
 * period's lines are loaded in date and entry-number order. A party is attached to each row from
 * the lines of its journal entry, and a party name is looked up for it. Rows carry a running
 * balance that starts at the opening balance, and its final value becomes the closing balance.
 */
using BusinessPlatform.Application.Reports;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<GeneralLedgerReport?> GeneralLedgerAsync(
        Guid accountId,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        var account = await _db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null)
        {
            return null;
        }

        var fromDate = from;
        var toDate = to;

        // Opening balance is debits minus credits over every line of this account dated strictly
        // before the start date.
        var opening = await (from jl in _db.JournalLines.AsNoTracking()
            join je in _db.JournalEntries.AsNoTracking() on jl.JournalEntryId equals je.Id
            where jl.AccountId == accountId && je.Date < fromDate
            select jl.Debit - jl.Credit).SumAsync(ct);

        // Both bounds are inclusive, so a line dated on either end date is in the report.
        var flat = await (from jl in _db.JournalLines.AsNoTracking()
            join je in _db.JournalEntries.AsNoTracking() on jl.JournalEntryId equals je.Id
            where jl.AccountId == accountId && je.Date >= fromDate && je.Date <= toDate
            orderby je.Date, je.Number
            select new
            {
                Id = je.Id,
                Date = je.Date,
                Number = je.Number,
                Memo = jl.Memo,
                jl.Debit,
                jl.Credit,
                je.SourceDocumentType,
                je.SourceDocumentId
            }).ToListAsync(ct);

        var entryIds = flat.Select(e => e.Id).Distinct().ToList();
        // Looks at every line of each entry, not only this account's lines, and keeps the first
        // returned line that has a party; no entries means no query.
        var partyFirstByEntry = entryIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : (await _db.JournalLines.AsNoTracking()
                .Where(l => entryIds.Contains(l.JournalEntryId) && l.PartyId != null)
                .Select(l => new { l.JournalEntryId, PartyId = l.PartyId!.Value })
                .ToListAsync(ct))
                .GroupBy(x => x.JournalEntryId)
                .ToDictionary(g => g.Key, g => g.First().PartyId);

        var partyIds = partyFirstByEntry.Values.Distinct().ToList();
        var partyNames = partyIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.PartiesForDocuments.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var rows = new List<GeneralLedgerRow>();
        // Example: opening 100, then a debit of 50 gives 150, then a credit of 30 gives 120.
        var running = opening;
        foreach (var e in flat)
        {
            running += e.Debit - e.Credit;
            Guid? pid = partyFirstByEntry.TryGetValue(e.Id, out var firstPartyId) ? firstPartyId : null;
            // A party with no matching name record gets a null name.
            var partyName = pid.HasValue ? partyNames.GetValueOrDefault(pid.Value) : null;
            rows.Add(new GeneralLedgerRow(
                e.Date,
                e.Number,
                e.Memo,
                e.Debit,
                e.Credit,
                running,
                pid,
                partyName,
                e.SourceDocumentType.HasValue ? (int)e.SourceDocumentType.Value : null,
                e.SourceDocumentId));
        }

        // With no rows in range, the closing balance equals the opening balance.
        return new GeneralLedgerReport(
            account.Id,
            account.Code,
            account.Name,
            from,
            to,
            opening,
            running,
            rows);
    }
}
