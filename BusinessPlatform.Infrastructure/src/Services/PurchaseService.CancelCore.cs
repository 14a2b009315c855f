using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Purchase billing. <b>Cancel</b> is the inverse of receiving a bill. Goods go back out
/// of stock, and this fails when they have already been sold. Containers come back in.
/// The supplier's payable and the account balances are unwound. Payment allocations are
/// removed and payments are marked Cancelled. A reversing journal entry is posted.
/// </summary>
public sealed partial class PurchaseService : IPurchaseService
{
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        // Lines are loaded eagerly because the stock reversal walks each one.
        var purchase = await _db.Purchases.Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == id, ct);
        if (purchase is null) return Result.Failure(Error.NotFound("Purchase not found."));
        var refused = await _branch.GuardDocumentAsync(purchase.BranchId, ct);
        if (refused is not null) return Result.Failure(refused.Value);
        if (purchase.Status == DocumentStatus.Cancelled)
            return Result.Failure(Error.Conflict("This purchase is already cancelled."));
        // Drafts never posted stock or journal entries, so there is nothing to undo.
        if (purchase.Status == DocumentStatus.Draft)
            return Result.Failure(Error.Validation("A draft purchase has nothing to cancel."));

        // Cancellation is refused once the bill's date or creation time falls outside the allowed
        // change window.
        var window = await ChangeWindow.CheckAsync(_db, purchase.Date, purchase.CreatedAtUtc,
            "purchase " + purchase.Number, "cancelled", ct);
        if (window is not null) return Result.Failure(window.Value);

        // Void posts into the posting branch's books, like the bill did.
        _branch.PostingBranchId = purchase.BranchId;
        var clock = await BusinessClock.TodayAsync(_db, ct);
        // The books lock picks the reversal's book date from the bill's date and today.
        var asOf = await BooksLock.ReversalDateAsync(_db, purchase.BusinessId, purchase.Date, clock.Date, ct);

        // Goods already sent back against this bill are sitting with the supplier — unwinding
        // the whole bill now would leave that return allocated to a document that no longer
        // exists.
        if (await _db.PurchaseReturns.AnyAsync(r => r.PurchaseId == id && r.Status != DocumentStatus.Cancelled, ct))
            return Result.Failure(Error.Conflict(
                "Goods have already been sent back against this bill, so it can't be voided. Send the rest back "
                + "with a purchase return instead: once it has all gone back the bill reads Returned."));

        // Goods the supplier waived (closed off rather than taking back) keep a row in the
        // waiver's allocation ring against this bill. Delete the bill and that ring points at
        // nothing. Cancel the waiver first.
        if (purchase.ReturnSettled > 0.005m
            && await _db.PartyWaiverAllocations
                .Join(_db.PartyWaivers, a => a.PartyWaiverId, w => w.Id,
                    (a, w) => new { a, w })
                .Where(x => x.a.TargetType == AllocationTargetType.Purchase
                    && x.a.TargetDocumentId == purchase.Id
                    && !x.w.IsCancelled)
                .Select(x => x.a.Id)
                .AnyAsync(ct))
            return Result.Failure(Error.Conflict(
                "Part of this bill was waived by the supplier. Cancel that waiver from the supplier's khata first, then "
                + "void the bill."));

        // A bill the supplier chased you for carries repayments to their older balance, and
        // those repayments have since been spent on something else — there's nothing left
        // for the void to reverse them into.
        if (purchase.SettledOutstanding > 0.005m)
            return Result.Failure(Error.Conflict(
                "This bill also paid off the supplier's older dues, which can't be traced back and unwound. "
                + "Send the goods back with a purchase return against this bill instead."));

        // Collects only the payments this bill owns, along with their allocations. A failure here
        // stops the cancellation before anything is touched.
        var paymentRows = await OwnPayments.ForDocumentAsync(_db, AllocationTargetType.Purchase, id, "bill", ct);
        if (paymentRows.IsFailure) return Result.Failure(paymentRows.Error);
        var paymentAllocations = paymentRows.Value.Allocations;
        var payments = paymentRows.Value.Payments;

        var products = await _db.Products
            .Where(p => purchase.Lines.Select(l => l.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // What this bill brought in, per product, variant and batch, with its cost and arrival date.
        var inboundBatches = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.Purchase
                && m.SourceDocumentId == purchase.Id
                && m.MovementType == StockMovementType.Purchase
                && m.QtyBaseDelta > 0)
            .Select(m => new { m.ProductId, m.VariantId, m.BatchNo, m.ReceivedOn, m.QtyBaseDelta, m.UnitCost })
            .ToListAsync(ct);
        // Batches group with a null batch number treated as "", so lines with and without a batch
        // number look up the same way. Each key's value is the sum of quantity × unit cost, and
        // its date is the latest arrival.
        var inboundByKey = inboundBatches
            .GroupBy(m => (m.ProductId, m.VariantId, BatchNo: m.BatchNo ?? ""))
            .ToDictionary(g => g.Key, g => (
                Qty: g.Sum(m => m.QtyBaseDelta),
                Value: g.Sum(m => m.QtyBaseDelta * m.UnitCost),
                ReceivedOn: g.Max(m => m.ReceivedOn)));

        // What this bill sent out, per product, with its cost (the containers handed back).
        var outbound = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.Purchase
                && m.SourceDocumentId == purchase.Id
                && m.MovementType == StockMovementType.Sale
                && m.QtyBaseDelta < 0)
            .Select(m => new { m.ProductId, m.QtyBaseDelta, m.UnitCost })
            .ToListAsync(ct);

        // Outbound deltas are negative, so both sums are negated to give positive quantity and
        // cost. Example: -3 at 10 gives Qty 3 and Cost 30.
        var outboundByProduct = outbound
            .GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => (
                Qty: -g.Sum(m => m.QtyBaseDelta),
                Cost: g.Sum(m => -m.QtyBaseDelta * m.UnitCost)));

        // Cost taken back out for the goods, and cost brought back in for the containers.
        decimal receiptCost = 0, voidCost = 0;
        foreach (var line in purchase.Lines)
        {
            // A product missing from the lookup aborts the whole cancellation rather than skipping
            // the line.
            var product = products.GetValueOrDefault(line.ProductId);
            if (product is null)
                return Result.Failure(Error.Validation("A product on this bill no longer exists."));

            if (line.QtyBase > 0)
            {
                // The goods leave at the share of this bill's receipt the line stands for,
                // at the cost they came in at.
                var received = inboundByKey.TryGetValue((line.ProductId, line.VariantId, line.BatchNo ?? ""), out var got)
                    && got.Qty > 0;
                // Takes back the share of this bill's receipt value that the line's quantity
                // stands for, capped at the whole receipt. Example: 100 units received for 500 and
                // a line of 40 gives 500 × 0.4 = 200. When nothing inbound was found, null leaves
                // the cost for the inventory service to choose.
                decimal? costDelta = received ? got.Value * Math.Min(1m, line.QtyBase / got.Qty) : null;

                var apply = await _inventory.ApplyAsync(productId: line.ProductId, variantId: line.VariantId,
                    warehouseId: purchase.WarehouseId, batchNo: line.BatchNo!,
                    type: StockMovementType.Sale,
                    qtyBaseDelta: -line.QtyBase, unitCostForReceipt: 0,
                    sourceType: AllocationTargetType.Purchase, sourceId: purchase.Id,
                    sourceLineId: null, date: asOf, ct: ct,
                    undoReceiptValue: costDelta,
                    receivedOn: received ? got.ReceivedOn : null);
                // The inventory service reports sold-through stock as a Conflict, and only that
                // case is reworded for the user. Any other error passes through unchanged.
                if (apply.IsFailure)
                    return Result.Failure(apply.Error.Kind == ErrorKind.Conflict
                        ? Error.Conflict("Some of the '" + product.Name + "' received on this bill has already been sold, "
                            + "so it can't be voided. Record a purchase return for what is left instead.")
                        : apply.Error);
                // Abs keeps the cost positive whatever sign the outbound movement reports, because
                // the revaluation below subtracts it.
                receiptCost += Math.Abs(apply.Value.CostAmount);
            }

            // Containers this bill handed back to the supplier come back onto the shelf, at
            // the cost they left at, or at the line's container value when none was recorded.
            if (line.ContainerQty > 0 && product.ContainerProductId is { } packageId)
            {
                // The average cost per container that actually left on this bill. Example: 30 over
                // 3 gives 10. The line's container value is used only when no such movement
                // exists.
                var packageValue = outboundByProduct.TryGetValue(packageId, out var out2) && out2.Qty > 0
                    ? out2.Cost / out2.Qty
                    : line.ContainerValue;

                var apply = await _inventory.ApplyAsync(
                    productId: packageId, variantId: null, warehouseId: purchase.WarehouseId, batchNo: null!,
                    type: StockMovementType.Purchase,
                    qtyBaseDelta: line.ContainerQty, unitCostForReceipt: packageValue,
                    sourceType: AllocationTargetType.Purchase, sourceId: purchase.Id,
                    sourceLineId: null, date: asOf, ct: ct);
                if (apply.IsFailure) return Result.Failure(apply.Error);
                // Containers come back in, so their cost is added as reported.
                voidCost += apply.Value.CostAmount;
            }
        }


        // Drop the allocations and restore payments fully.
        var accountIds = payments.Select(p => p.FinancialAccountId).Distinct().ToList();
        // Skips the database query when the bill has no payments.
        var fa = accountIds.Count == 0 ? new Dictionary<Guid, FinancialAccount>()
            : await _db.FinancialAccounts.Where(a => accountIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        foreach (var p in payments)
        {
            // The payment's amount goes back into the account it was paid from. A payment whose
            // account no longer exists is still cancelled, but no balance changes.
            if (fa.TryGetValue(p.FinancialAccountId, out var account)) account.CurrentBalance += p.Amount;
            p.Status = DocumentStatus.Cancelled;
            // Each payment is cancelled as a whole, so its allocated amount drops to zero along
            // with the allocation rows removed below.
            p.AllocatedAmount = 0;
        }
        _db.PaymentAllocations.RemoveRange(paymentAllocations);

        // Extra costs, if the bill had any: the account they were paid from gets them back.
        FinancialAccount? extraAccount = null;
        // The refund happens only when the bill recorded both an extra cost total and the account
        // it was paid from. A missing account is skipped silently.
        if (purchase.ExtraCostTotal > 0 && purchase.ExtraCostAccountId is { } extraId)
            extraAccount = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == extraId, ct);
        if (extraAccount is not null) extraAccount.CurrentBalance += purchase.ExtraCostTotal;

        // Supplier side: the unpaid part of the bill comes off what they are owed.
        var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == purchase.PartyId, ct);
        if (party is null) return Result.Failure(Error.Validation("Supplier not found."));
        // Only the unpaid part comes off the supplier's balance. The paid part is undone through
        // the payments and their accounts above.
        party.Balance += purchase.GrandTotal - purchase.PaidAmount;

        // Whatever the stock reversal moved beyond what the bill's own totals explain is
        // booked as a cost revaluation between inventory and revenue.
        var freeCost = -receiptCost + voidCost;
        // This is the inventory cost the bill's totals explain: goods and extra costs out, less
        // the container relief that came back. Example: a subtotal of 1000, extra costs of 50 and
        // relief of 30 give -1020.
        var freeExpense = -(purchase.SubTotal + purchase.ExtraCostTotal - purchase.ContainerReliefTotal);
        // The gap between what stock actually moved and what the totals explain. Rounding to 4
        // places keeps decimal noise from producing a tiny journal pair.
        var unexplained = Math.Round(freeCost - freeExpense, 4);

        var lines = new List<JournalLineInput>();
        // Below half a cent, no revaluation lines are added. Above it, an inventory debit is
        // matched by a revenue credit of the same amount, or the reverse, so the pair always
        // balances.
        if (Math.Abs(unexplained) > 0.005m)
        {
            var stockAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
            var revenueAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.Sales, ct);
            lines.Add(unexplained > 0
                ? new JournalLineInput(stockAccount, unexplained, 0, Memo: "Cost revaluation on void")
                : new JournalLineInput(stockAccount, 0, -unexplained, Memo: "Cost revaluation on void"));
            lines.Add(unexplained > 0
                ? new JournalLineInput(revenueAccount, 0, unexplained, Memo: "Cost revaluation on void")
                : new JournalLineInput(revenueAccount, -unexplained, 0, Memo: "Cost revaluation on void"));
        }

        // A blank reason is treated as no reason, so nothing gets appended.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        // The reversal is posted on the books-lock date, and the user's reason is trimmed and
        // appended to the description. A failure returns before any status change, so nothing is
        // saved.
        var reversed = await _journal.ReverseAsync(AllocationTargetType.Purchase, purchase.Id, asOf,
            "Cancelled purchase " + purchase.Number + (reason is null ? "" : " — " + reason), lines, ct);
        if (reversed.IsFailure) return reversed;

        // Serial units this bill brought in are taken back off the books.
        await SerialLedger.UnreceivePurchaseAsync(_db, purchase.Id, ct);

        // The status is set only after every reversal step has succeeded. The earlier early
        // returns leave the tracked changes unsaved.
        purchase.Status = DocumentStatus.Cancelled;
        purchase.Notes = string.IsNullOrWhiteSpace(purchase.Notes)
            ? "Cancelled" + (reason is null ? "" : ": " + reason)
            : purchase.Notes + " · Cancelled" + (reason is null ? "" : ": " + reason);
        // Everything is committed in one guarded save. If the bill or the supplier changed
        // concurrently, nothing is recorded.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This bill or the supplier's account was changed by someone else while it was being cancelled, "
            + "so nothing was recorded. Reload it and try again.", ct);
        return saved.IsFailure ? saved : Result.Success();
    }
}
