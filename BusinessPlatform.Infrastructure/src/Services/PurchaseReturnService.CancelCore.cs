/*
 * Cancels a posted purchase return by undoing its effects in turn. It first validates the reason,
 * locks the supplier, and loads the return. It then checks branch scope, status and the change
 * window before changing anything. Next it splits the return into the cash refunded and the goods
 * credited to the supplier. It then unwinds the linked bill's totals, the stock, the refund
 * account, the supplier balance, the journal and the serial records. Any failure returns early,
 * and the tracked changes are written by the guarded save at the end.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PurchaseEntity = BusinessPlatform.Domain.Purchases.Purchase;
using ReturnEntity = BusinessPlatform.Domain.Purchases.PurchaseReturn;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseReturnService : IPurchaseReturnService
{
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        // A null reason passes this check; 150 characters passes and 151 fails.
        if (input.Reason is { Length: > 150 })
            return Result.Failure(Error.Validation($"Keep the reason under {150} characters."));

        // The supplier id is read untracked so the party lock is taken before the return is loaded
        // for update. If the return doesn't exist, no lock is taken and the not-found check below
        // reports it.
        var supplierId = await _db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Id == id).Select(r => r.PartyId).FirstOrDefaultAsync(ct);
        if (supplierId is { } lockSupplier) await _db.LockDocumentAsync("party", lockSupplier, ct);

        var ret = await _db.PurchaseReturns.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (ret is null) return Result.Failure(Error.NotFound("Purchase return not found."));

        if (await _branch.GuardDocumentAsync(ret.BranchId, ct) is { } scopeErr) return Result.Failure(scopeErr);
        if (ret.Status == DocumentStatus.Cancelled)
            return Result.Failure(Error.Conflict("This return is already cancelled."));

        if (await ChangeWindow.CheckAsync(_db, ret.Date, ret.CreatedAtUtc,
                "return " + ret.Number, "cancelled", ct) is { } windowErr) return Result.Failure(windowErr);

        // Posting has no UI branch context.
        _branch.PostingBranchId = ret.BranchId;

        // The same date is used for the stock unwind and the journal reversal.
        var returnDate = await ReturnUnwind.DateAsync(_db, ret.BusinessId, ret.Date, ct);
        var cash = ret.CashRefunded ?? 0m;
        // When the cash figure wasn't stored, the net debit on this return's non-reversal supplier
        // lines is taken as the part credited to the supplier, and the rest is cash. Example: a
        // total of 500 and a net debit of 300 give cash 200 and goods 300. The floor at zero stops
        // a larger journal figure from making cash negative.
        if (ret.CashRefunded == null)
        {
            var already = await _db.JournalLines.AsNoTracking().Where(l =>
                    l.PartyId == ret.PartyId
                    && l.JournalEntry.SourceDocumentType == AllocationTargetType.PurchaseReturn
                    && l.JournalEntry.SourceDocumentId == ret.Id
                    && !l.JournalEntry.IsReversal)
                .SumAsync(l => (decimal?)(l.Debit - l.Credit), ct) ?? 0m;
            cash = Math.Max(0m, ret.GrandTotal - already);
        }
        var goods = ret.GrandTotal - cash;

        FinancialAccount? refundAccount = null;
        // Amounts under half a cent are treated as zero here and below.
        if (cash > 0.005m)
        {
            var rid = ret.RefundAccountId;
            refundAccount = rid is { } accountId
                ? await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct)
                : null;
            if (refundAccount is null)
                return Result.Failure(Error.Conflict("This return took money back, and the account it went into isn't recorded on it, so it can't be cancelled. Enter a new purchase for the goods instead."));
            // Only cash and bank accounts must still hold the refunded cash; other account types
            // go negative without a check.
            if ((refundAccount.Type == FinancialAccountType.Cash || refundAccount.Type == FinancialAccountType.Bank)
                && cash > refundAccount.CurrentBalance + 0.005m)
                return Result.Failure(Error.Validation($"{refundAccount.Name} only holds {refundAccount.CurrentBalance:0.##}, less than the {cash:0.##} this return took in."));
        }

        decimal billSettled = 0m;
        if (ret.PurchaseId is { } billId)
        {
            var bill = await _db.Purchases.FirstOrDefaultAsync(p => p.Id == billId, ct);
            if (bill is not null && bill.Status != DocumentStatus.Cancelled)
            {
                var settled = ret.SettledOnBill;
                // A return recorded without its own settled figure can only be unwound when it is the
                // bill's sole live return; its figure is then what the bill settled beyond its waivers.
                if (settled == null)
                {
                    // With another live return on the bill, its settled figure can't be told apart
                    // from this one's.
                    var otherReturns = await _db.PurchaseReturns.AnyAsync(r =>
                        r.PurchaseId == billId && r.Id != ret.Id
                        && r.Status != DocumentStatus.Cancelled, ct);
                    if (otherReturns)
                        return Result.Failure(Error.Conflict("This bill has more than one return and this one was recorded before each return's own figures were kept, so it can't be cancelled. Enter a new purchase for the goods instead."));
                    var before = (await _db.PartyWaivers
                            .Join(_db.PartyWaiverAllocations, w => w.Id, a => a.PartyWaiverId,
                                (w, a) => new { w, a })
                            .Where(x => x.a.TargetType == AllocationTargetType.Purchase
                                     && x.a.TargetDocumentId == billId && !x.w.IsCancelled)
                            .SumAsync(x => (decimal?)x.a.Amount, ct)) ?? 0m;
                    // Example: the bill settled 120 through returns, live waivers on it total 20,
                    // and goods is 300, so settled = min(300, max(0, 100)) = 100.
                    settled = Math.Min(goods, Math.Max(0m, bill.ReturnSettled - before));
                }
                if (settled > bill.ReturnSettled + 0.005m || ret.GrandTotal > bill.ReturnedTotal + 0.005m)
                {
                    // A bill that no longer carries these figures stops the update rather than
                    // driving its totals negative.
                    return Result.Failure(Error.Conflict($"Bill {bill.Number} no longer carries this return's figures, so it can't be unwound safely."));
                }
                bill.ReturnedTotal = Math.Max(0m, bill.ReturnedTotal - ret.GrandTotal);
                bill.ReturnSettled = Math.Max(0m, bill.ReturnSettled - settled.Value);
                // This figure is kept so the credit release below leaves out what went to this
                // bill.
                billSettled = settled.Value;
                bill.RecomputeStatus();
                bill.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
        }

        // The stock result's value also supplies the variance lines for the journal reversal.
        var stock = await ReturnUnwind.StockAsync(_db, _inventory, AllocationTargetType.PurchaseReturn,
            ret.Id, returnDate, StockMovementType.PurchaseReturn, StockMovementType.Purchase, ct);
        if (stock.IsFailure) return Result.Failure(stock.Error);

        // The refund account is debited only after the bill checks and the stock unwind have
        // passed.
        if (refundAccount is not null) refundAccount.CurrentBalance -= cash;

        if (goods > 0.005m)
        {
            var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == ret.PartyId, ct);
            if (party is null) return Result.Failure(Error.Validation("Supplier not found."));
            var balanceBefore = party.Balance;
            party.Balance -= goods;
            // Only the goods credit not used on the bill is released. Example: goods 300 and
            // billSettled 100 pass 200.
            await PartyCreditRelease.SupplierAsync(_db, party.Id, balanceBefore, goods - billSettled, ct);
        }

        // A blank or whitespace reason becomes null, so the reversal text gets no dash suffix.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        var journal = await _journal.ReverseAsync(AllocationTargetType.PurchaseReturn, ret.Id, returnDate,
            "Cancelled purchase return " + ret.Number + (reason == null ? "" : " — " + reason),
            await ReturnUnwind.VarianceLinesAsync(_journal, stock.Value, ct), ct);
        // A journal failure returns before the return is marked cancelled.
        if (journal.IsFailure) return journal;

        await SerialLedger.UndoReturnToSupplierAsync(_db, ret.Id, ct);

        ret.Status = DocumentStatus.Cancelled;
        ret.UpdatedAtUtc = DateTimeOffset.UtcNow;
        ret.Notes = ReturnUnwind.Note(ret.Notes, reason);
        // If another writer changed the return, the bill or the supplier meanwhile, this save
        // reports the conflict message instead of recording the changes.
        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This return, its bill or the supplier's account was changed by someone else while it was being cancelled, " +
            "so nothing was recorded. Reload it and try again.", ct);
    }
}
