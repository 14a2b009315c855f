/*
 * Builds a cash or bank account statement for a date range. It picks the matching financial
 * accounts and totals journal lines on their ledger accounts per journal entry, with debits as
 * money in and credits as money out. The brought-forward balance is the opening balances plus
 * earlier movement, and each in-period entry is then listed with a running balance.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// When accountId is given, an account with no branch also qualifies under a branch scope. A
    /// false cash flag selects every non-Cash type, though the report is labelled Bank.
    /// </summary>
    public async Task<AccountStatementReport> AccountStatementAsync(bool cash, DateOnly from, DateOnly to, CancellationToken ct, Guid? accountId = null)
    {
        var type = cash ? FinancialAccountType.Cash : FinancialAccountType.Bank;
        await ScopeBranchAsync(ct);

        // ledger accounts backing the account(s), with opening balance
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => (_branch == null || a.BranchId == _branch || (accountId != null && a.BranchId == null))
                && (accountId == null || a.Id == accountId)
                && (cash ? a.Type == FinancialAccountType.Cash : a.Type != FinancialAccountType.Cash)) // bank = non-cash
            .Select(a => new { a.Id, a.LedgerAccountId, a.OpeningBalance }).ToListAsync(ct);
        // Several financial accounts may share one ledger account, so the ids are deduplicated,
        // while OpeningBalance is still summed per financial account.
        var ledgerIds = accounts.Select(a => a.LedgerAccountId).Distinct().ToList();

        // transactions: all lines on these ledger accounts with date <= to
        var raw = await _db.JournalLines.AsNoTracking().Join(_db.JournalEntries.AsNoTracking(), jl => jl.JournalEntryId, je => je.Id, (jl, je) => new { jl, je })
            .Where(x => ledgerIds.Contains(x.jl.AccountId) && x.je.Date <= to)
            .GroupBy(x => new { x.je.Id, x.je.Date, x.je.Number, x.je.Memo, x.je.Source, x.je.SourceDocumentType, x.je.SourceDocumentId, x.je.PostedAtUtc })
            .Select(g => new { g.Key.Id, g.Key.Date, g.Key.Number, g.Key.Memo, g.Key.Source, g.Key.SourceDocumentType, g.Key.SourceDocumentId, g.Key.PostedAtUtc,
                In = g.Sum(x => x.jl.Debit), Out = g.Sum(x => x.jl.Credit) })
            .ToListAsync(ct);

        // OpenBalance entries are the opening balances: exclude them from the B/F transaction sum
        // and add the accounts' opening balances instead, so each opening counts once, journalled
        // or not.
        var periodOpening = accounts.Sum(a => a.OpeningBalance);
        // Example: opening balances of 1000 plus pre-period entries netting +200 give a
        // brought-forward balance of 1200.
        var priorRaw = raw
            .Where(x => x.Date < from && x.Source != JournalSource.Opening)
            .Sum(x => x.In - x.Out);
        var openingBf = periodOpening + priorRaw;

        raw = raw.Where(x => x.Date >= from).ToList();
        // The lookup map is keyed by SourceDocumentId alone, whatever the document type.
        var docNumbers = await ResolveTargetNumbersAsync(
            raw.Where(x => x.SourceDocumentType != null && x.SourceDocumentId != null)
               .Select(x => ((AllocationTargetType)x.SourceDocumentType!, x.SourceDocumentId!.Value)), ct);

        // Each row is one journal entry, so a transfer between two selected accounts shows both In
        // and Out and nets to zero.
        var rows = raw
            .Where(x => x.Source != JournalSource.Opening)
            .Select(x => (Date: x.Date, PostedAtUtc: x.PostedAtUtc, Number: x.Number, Memo: x.Memo, Type: x.SourceDocumentType,
                       DocNumber: x.SourceDocumentType != null && x.SourceDocumentId != null
                           && docNumbers.TryGetValue(x.SourceDocumentId.Value, out var n) ? n : null as string,
                       In: x.In, Out: x.Out))
            .ToList();

        var running = openingBf + rows.Where(x => x.Date < from).Sum(x => x.In - x.Out);
        var openBf = running;
        var statementRows = new List<AccountStatementRow>();
        // Within a day, rows follow posting time, then journal number.
        foreach (var r in rows.Where(x => x.Date >= from).OrderBy(x => x.Date).ThenBy(x => x.PostedAtUtc).ThenBy(x => x.Number))
        {
            // Example: 1200 brought forward and an entry with In 50 gives 1250.
            running += r.In - r.Out;
            statementRows.Add(new AccountStatementRow(r.Date, MovementLabel(r.Type, r.Memo ?? "", r.In - r.Out), r.DocNumber ?? r.Number, r.Memo, r.In, r.Out, running));
        }
        // Totals cover only the listed rows, so openBf plus In minus Out equals the closing
        // balance.
        return new AccountStatementReport(from, to, type.ToString(), openBf, running,
            statementRows.Sum(x => x.In), statementRows.Sum(x => x.Out), statementRows);
    }
}
