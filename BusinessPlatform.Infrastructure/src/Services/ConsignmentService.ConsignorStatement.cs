/*
 * Builds the statement for one consignor party in the current business. Posted journal lines on
 * the consignor-payable and advance-to-consignor control accounts become signed movements, with
 * one row per journal entry labelled by its memo prefix. Consignment lots that are not cancelled
 * are added as rows with no value, shown for information only. All rows are sorted by date and
 * then creation time and summed into a running balance, and the last running value is also
 * returned as the closing balance.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    public async Task<Result<ConsignorStatementDto>> StatementAsync(Guid partyId, CancellationToken ct)
    {
        var party = await _db.Parties.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && p.Id == partyId)
            .Select(p => new { p.Name })
            .FirstOrDefaultAsync(ct);
        // IgnoreQueryFilters bypasses the context's global filters, so the explicit BusinessId
        // check is what limits the lookup to the current business; a party from another business
        // gets NotFound.
        if (party is null) return Error.NotFound("Party not found.");

        var consign = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsControl && (a.ControlType == ControlAccountType.ConsignorPayable || a.ControlType == ControlAccountType.AdvanceToConsignors))
            .Select(a => new { a.Id, a.ControlType })
            .ToListAsync(ct);
        var ids = consign.Select(a => a.Id).ToList();
        var rows = new List<(DateOnly Date, DateTimeOffset Ts, string Ref, string Num, string Desc, decimal RunDelta)>();

        // When no matching control accounts exist, the journal query is skipped and only lot rows
        // can appear.
        if (ids.Count > 0)
        {
            var lines = await _db.JournalLines.AsNoTracking()
                .Join(_db.JournalEntries.AsNoTracking(), jl => jl.JournalEntryId, je => je.Id, (jl, je) => new { jl, je })
                .Where(x => x.jl.PartyId == partyId && ids.Contains(x.jl.AccountId) && x.je.IsPosted)
                .Select(x => new { x.je.Id, x.je.Date, x.je.CreatedAtUtc, x.je.Number, x.je.Memo, x.je.IsReversal, x.jl.AccountId, x.jl.Debit, x.jl.Credit })
                .ToListAsync(ct);

            // Grouping by the entry header merges an entry's lines across both control accounts
            // into one row, so a 100 credit to one account and a 30 debit to the other give a
            // delta of +70.
            foreach (var grp in lines.GroupBy(l => new { l.Id, l.Date, l.CreatedAtUtc, l.Number, l.Memo, l.IsReversal }))
            {
                var delta = grp.Sum(l => l.Credit - l.Debit); // creditor-side increase(+) / decrease(−)
                // Entries that net to under 0.0005 are dropped, but reversals are kept even when
                // they net to zero.
                if (Math.Abs(delta) < 0.0005m && !grp.Key.IsReversal) continue;
                var memo = grp.Key.Memo ?? "";
                // A reversal takes precedence over any memo prefix, and memos with no known prefix
                // become "entry".
                var typ = grp.Key.IsReversal ? "reversal"
                    : memo.StartsWith("Sales invoice", StringComparison.Ordinal) ? "sale"
                    : memo.StartsWith("Patti", StringComparison.Ordinal) ? "patti"
                    : memo.StartsWith("Dadon", StringComparison.Ordinal) ? "dadon"
                    : memo.StartsWith("Payment", StringComparison.Ordinal) ? "payment" : "entry";
                rows.Add((grp.Key.Date, grp.Key.CreatedAtUtc, typ, grp.Key.Number, memo, delta));
            }
        }

        // Lot receipts are stock on consignment, not in the payable register — list them for visibility (no balance impact).
        var lots = await _db.ConsignmentLots.AsNoTracking().Include(l => l.Lines)
            .Where(l => l.ConsignorPartyId == partyId && l.Status != ConsignmentLotStatus.Cancelled)
            .ToListAsync(ct);
        foreach (var l in lots)
            rows.Add((l.Date, l.CreatedAtUtc, "lot", l.Number,
                $"Lot received: {l.Lines.Sum(x => x.QtyReceived):0.######} units", 0m));

        var running = 0m;
        var outRows = new List<ConsignorStatementRow>();
        foreach (var r in rows.OrderBy(r => r.Date).ThenBy(r => r.Ts))
        {
            running += r.RunDelta;
            // The fifth argument takes positive deltas and the sixth takes the size of negative
            // ones, so -40 gives 0 and 40; lot rows give 0 and 0.
            outRows.Add(new ConsignorStatementRow(r.Date, r.Ref, r.Num, r.Desc,
                Math.Max(0m, r.RunDelta), Math.Max(0m, -r.RunDelta), running));
        }

        // The closing balance is 0 when there are no rows.
        return Result.Success(new ConsignorStatementDto(partyId, party.Name, outRows, running));
    }
}
