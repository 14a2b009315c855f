using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Assets;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    private async Task<Result> CancelCoreAsync(Guid id, CancelDocument input, CancellationToken ct,
        bool chequeBounce = false, bool fromLc = false)
    {
        // The party is read and locked before the payment row, so every path takes the
        // locks in the same order.
        var partyId = await _db.Payments.AsNoTracking()
            .Where(p => p.Id == id)
            .Select(p => p.PartyId)
            .FirstOrDefaultAsync(ct);
        // Payments without a party skip the party lock; the lock is taken before the tracked
        // payment load below.
        if (partyId != null) await _db.LockDocumentAsync("party", partyId.Value, ct);

        var payment = await _db.Payments
            .Include(p => p.Allocations)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        if (payment is null) return Result.Failure(Error.NotFound("Payment not found."));

        // The branch guard runs first; the drawer guard is only consulted when it passes.
        var guardError = await _branch.GuardDocumentAsync(payment.BranchId, ct)
            ?? await _branch.GuardDrawerAsync(payment.FinancialAccountId, ct);
        if (guardError is not null) return Result.Failure(guardError.Value);

        var isIn = payment.Direction == PaymentDirection.In;
        var kind = isIn ? "receipt" : "payment"; // lower-case: this is interpolated mid-sentence
        if (payment.Status == DocumentStatus.Cancelled)
            return Result.Failure(Error.Conflict($"This {kind} is already cancelled."));
        // A cleared cheque is refused even on a bounce, so only held or uncleared cheques reach
        // the reversal.
        if (payment.ChequeStatus == ChequeStatus.Cleared) return Result.Failure(Error.Conflict(ClearedChequeRefusal));

        // A payment that retires a letter of credit is cancelled from that LC step, so the
        // margin and the LC status go back with it.
        if (!fromLc && await _db.LetterOfCreditSteps.AnyAsync(s =>
            s.PaymentId == payment.Id && !s.IsCancelled, ct))
            return Result.Failure(Error.Conflict(
                "This payment is the retirement of a letter of credit. Cancel that step from the LC, so the margin and the LC status are put back too."));

        // A bounce bypasses the advance check because the advance holders are adjusted further
        // down instead.
        if (!chequeBounce && isIn)
        {
            // A receipt taken as an advance is cancelled or refunded from the document that took it.
            var advanceOwner = await AdvanceOwnerAsync(payment, ct);
            if (advanceOwner is not null)
                return Result.Failure(Error.Conflict(
                    $"This is the advance taken for {advanceOwner}. Cancel or refund it from that order or booking, so its advance and the customer's credit stay right."));
        }

        // A bounced cheque is recorded whenever it happens, so the change window applies only to a
        // plain cancel.
        if (!chequeBounce)
        {
            var windowError = await ChangeWindow.CheckAsync(_db, payment.Date, payment.CreatedAtUtc,
                $"{kind} {payment.Number}", "cancelled", ct);
            if (windowError is not null) return Result.Failure(windowError.Value);
        }

        if (input.Reason != null && input.Reason.Length > ReasonMax)
            return Result.Failure(Error.Validation($"Keep the reason under {ReasonMax} characters."));

        // A transfer between own accounts is cancelled as a whole, both halves together.
        if (payment.PartyId == null &&
            (payment.Reference == TransferOutRef || payment.Reference == TransferInRef))
            return await CancelTransferAsync(payment, input, ct);

        // Money that came with another document is undone through that document.
        if (payment.OriginDocumentId is { } origin)
        {
            if (await _db.ConsignmentAdvances.AsNoTracking().AnyAsync(a => a.Id == origin, ct))
                return Result.Failure(new Error(ErrorKind.Forbidden,
                    "This is a dadon — cancel it from the arat lot.",
                    new Dictionary<string, object> { ["code"] = "arat.dadon_payment" }));

            // The origin is checked as a sales invoice and as a purchase bill; a cancelled one
            // means the money was left on account rather than taken with the bill.
            var originName = await OriginNumberAsync(origin, ct) ?? "a bill";
            var keptOnAccount =
                await _db.SalesInvoices.AsNoTracking()
                    .AnyAsync(i => i.Id == origin && i.Status == DocumentStatus.Cancelled, ct)
                || await _db.Purchases.AsNoTracking()
                    .AnyAsync(b => b.Id == origin && b.Status == DocumentStatus.Cancelled, ct);
            return Result.Failure(Error.Conflict(keptOnAccount
                ? $"This money was kept on account when {originName} was cancelled. To hand it back, record a payment to the party instead."
                : $"This money was taken with {originName} itself. Cancel that bill and its money goes back with it."));
        }

        // Each allocation is taken back off the document it settled.
        foreach (var a in payment.Allocations)
        {
            if (a.TargetType == AllocationTargetType.SalesInvoice)
            {
                var inv = await _db.SalesInvoices
                    .FirstOrDefaultAsync(i => i.Id == a.TargetDocumentId, ct);
                if (inv is null || inv.Status == DocumentStatus.Cancelled) continue;

                // The 0.005m margin absorbs rounding below half a cent; an allocation larger than
                // what the invoice shows paid means its totals no longer add up, so nothing is
                // taken back.
                if (a.AllocatedAmount > inv.PaidAmount + 0.005m)
                    return Result.Failure(Error.Conflict($"Invoice {inv.Number} shows less paid than this receipt put on it, so it can't be unwound safely."));
                // With goods returned on the invoice, the receipt stays when taking it back
                // would leave less paid than was refunded, when part of the return is still
                // owed, or when a waiver was applied to the invoice.
                var certain = inv.ReturnedTotal > 0.005m;
                var shorted = inv.PaidAmount - a.AllocatedAmount
                    < inv.ReturnRefunded - 0.005m;
                // What is still owed on the return: the returned total less what was settled on
                // the invoice (net of credit applied), less cash refunded and reward restored. For
                // example 100 returned, 60 settled with 10 credit, 20 refunded, 0 restored leaves
                // 100 - 50 - 20 = 30 owed, so the receipt stays.
                var owed = inv.ReturnedTotal - (inv.ReturnSettled - inv.CreditApplied)
                    - inv.ReturnRefunded - inv.ReturnRewardRestored > 0.005m;
                var hasWaiver = false;
                // The waiver lookup only runs when returns exist and some were settled on the
                // invoice, since only then can a waiver bear on the outcome.
                if (certain && inv.ReturnSettled > 0.005m)
                {
                    var invoiceId = inv.Id;
                    hasWaiver = await _db.PartyWaiverAllocations.AnyAsync(
                        w => w.TargetType == AllocationTargetType.SalesInvoice
                             && w.TargetDocumentId == invoiceId, ct);
                }
                if (certain && (shorted || owed || hasWaiver))
                    return Result.Failure(Error.Conflict(
                        $"Goods were returned on invoice {inv.Number} and settled against " +
                        $"this money, so the receipt can't be cancelled. Record a payment " +
                        $"to the customer for the difference instead."));
                inv.PaidAmount -= a.AllocatedAmount;
                inv.RecomputeStatus();
            }
            else if (a.TargetType == AllocationTargetType.Purchase)
            {
                var pur = await _db.Purchases.FirstOrDefaultAsync(b => b.Id == a.TargetDocumentId, ct);
                if (pur is null || pur.Status == DocumentStatus.Cancelled) continue;

                if (a.AllocatedAmount > pur.PaidAmount + 0.005m)
                    return Result.Failure(Error.Conflict($"Bill {pur.Number} shows less paid than this payment put on it, so it can't be unwound safely."));
                if (pur.ReturnedTotal > 0.005m)
                {
                    // What the live returns left as credit with the supplier. When any return
                    // carries no SettledOnBill, the bill's own totals decide; otherwise each
                    // return's total less its cash refund and the part settled on the bill.
                    var purId = pur.Id;
                    var all = _db.PurchaseReturns.AsNoTracking()
                        .Where(r => r.PurchaseId == purId && r.Status != DocumentStatus.Cancelled)
                        .Select(r => new
                        {
                            r.GrandTotal,
                            r.CashRefunded,
                            r.SettledOnBill,
                        });
                    var rows = await all.ToListAsync(ct);
                    // One return without SettledOnBill makes the per-return sum impossible, so the
                    // bill-level totals are used instead; the null-forgiving access below only
                    // runs when every row carries a value.
                    var exact = rows.Any(r => r.SettledOnBill == null);
                    var owed = exact
                        ? pur.ReturnedTotal - pur.ReturnSettled
                        : rows.Sum(r =>
                            r.GrandTotal - (r.CashRefunded ?? 0m) - r.SettledOnBill!.Value);
                    if (owed > 0.005m)
                        return Result.Failure(Error.Conflict(
                            $"Goods sent back on bill {pur.Number} left a credit with the " +
                            $"supplier because the bill was already paid, so this payment can't " +
                            $"be cancelled. Record a receipt from the supplier for the " +
                            $"difference instead."));
                }
                pur.PaidAmount -= a.AllocatedAmount;
                // The foreign-currency paid figure is cut by the whole ForeignAmount of the
                // payment and floored at zero, so it never goes negative.
                if (payment.ForeignAmount is { } freed)
                    pur.ForeignPaid = Math.Max(0, pur.ForeignPaid - freed);
                pur.RecomputeStatus();
            }
            else if (a.TargetType == AllocationTargetType.ConsignmentAdvance)
            {
                var adv = await _db.ConsignmentAdvances
                    .FirstOrDefaultAsync(x => x.Id == a.TargetDocumentId, ct);
                if (adv is not null)
                    adv.AppliedAmount = Math.Max(0, adv.AppliedAmount - a.AllocatedAmount);
            }
        }

        var account = await _db.FinancialAccounts
            .FirstOrDefaultAsync(x => x.Id == payment.FinancialAccountId, ct);
        if (account is null)
            return Result.Failure(Error.Validation("The account this money moved through no longer exists."));
        // Skipped on a bounce, where going below zero is recorded through OfflineDrawer instead of
        // refused.
        if (!chequeBounce && isIn && account.Type is FinancialAccountType.Cash or FinancialAccountType.Bank)
        {
            // A cash or bank account has to still hold the money the receipt brought in.
            if (payment.Amount > account.CurrentBalance + 0.005m)
                return Result.Failure(Error.Validation(
                    $"{account.Name} only holds {account.CurrentBalance:0.##}, less than this " +
                    $"receipt of {payment.Amount:0.##}. Count the drawer or move money back into " +
                    "it first."));
        }
        // A receipt takes the money back out of the account; a cancelled payment puts it
        // back in, at the account-side amount when one was recorded.
        account.CurrentBalance -= isIn
            ? payment.Amount : -(payment.FxAccountOut ?? payment.Amount);
        if (payment.DeferredReleased > 0)
        {
            // The deferred commission is locked separately under the account id before it is
            // increased.
            await _db.LockDocumentAsync("agent-float", account.Id, ct);
            account.DeferredCommission += payment.DeferredReleased;
        }
        if (chequeBounce)
            // A bounced cheque may take the account below zero; that is recorded.
            await OfflineDrawer.AllowBelowZeroAsync(_db, account, false, null,
                $"Cheque {payment.ChequeNo} ({payment.Number}) bounced", "/accounts", ct, true);

        if (payment.PartyId is { } pid)
        {
            var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct);
            if (party is null) return Result.Failure(Error.Validation("Party not found."));
            // The balance before the change is passed to the credit release so it can tell how
            // much credit existed.
            var was = party.Balance;
            // A receipt raises the party balance by its amount and a payment lowers it, the
            // opposite of when it was recorded.
            party.Balance -= isIn ? -payment.Amount : payment.Amount;
            // The unallocated part sat as the party's credit; that credit is released.
            var freed = payment.Amount - payment.AllocatedAmount;
            // Fully allocated payments (freed at or below half a cent) have no credit to release.
            if (freed > 0.005m)
            {
                if (isIn) await PartyCreditRelease.CustomerAsync(_db, pid, was, freed, ct);
                else await PartyCreditRelease.SupplierAsync(_db, pid, was, freed, ct);
            }
        }

        // The date the reversal is posted on.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // The reversal date comes from the books lock rather than today, so a closed period gets
        // the date it allows.
        var when = await BooksLock.CancelDateAsync(_db, payment.BusinessId,
            payment.FinancialAccountId, payment.Date, payment.CreatedAtUtc,
            today, ct);

        var note = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        _branch.PostingBranchId = payment.BranchId;
        // Add-money and reduce-money entries without a party were posted under their own reference
        // tag, every other payment under its number.
        var tag = payment.PartyId is null
            && (payment.Reference == AddMoneyRef || payment.Reference == ReduceMoneyRef)
            ? $"{payment.Reference} {payment.Number}" : $"Payment {payment.Number}";

        var reversed = await _journal.ReverseUntaggedAsync(
            tag, payment.Date, when, Clip($"Cancelled {kind} {payment.Number}{(note == null ? "" : $" — {note}")}"),
            ct);
        if (reversed.IsFailure)
        {
            // An entry not found under its own tag is tried once more under the payment tag.
            if (reversed.Error.Kind == ErrorKind.Conflict && tag != $"Payment {payment.Number}")
                reversed = await _journal.ReverseUntaggedAsync(
                    $"Payment {payment.Number}", payment.Date, when,
                    Clip($"Cancelled {kind} {payment.Number}{(note == null ? "" : $" — {note}")}"),
                    ct);
            if (reversed.IsFailure) return reversed.Error.Kind == ErrorKind.Conflict
                ? Result.Failure(Error.Conflict(
                    "This entry was made by something else (a sale's pay-in, a transfer or a " +
                    "cash count), so it can't be cancelled here. Undo it where it was made."))
                : reversed;
        }

        // Whatever advance this payment was linked to is released.
        await AdvanceLink.ReleaseAsync(_db, payment.Id, null, payment.Amount, ct);

        if (chequeBounce && isIn)
        {
            // Appointments and bookings that took this receipt as their advance, by id or by
            // number and the advance note.
            var note0 = payment.Note ?? "";
            var number = payment.Reference;
            var holders = new List<IHoldsAdvance>();
            // Matching by number needs both a reference and the advance note prefix, so a plain
            // receipt with a coincidental number is not picked up.
            holders.AddRange(await _db.Appointments
                .Where(a => a.AdvancePaymentId == payment.Id
                    || (number != null && a.Number == number && note0.StartsWith("Advance for order ")))
                .ToListAsync(ct));
            holders.AddRange(await _db.Bookings
                .Where(b => b.AdvancePaymentId == payment.Id
                    || (number != null && b.Number == number && note0.StartsWith("Advance for booking ")))
                .ToListAsync(ct));
            foreach (var held in holders)
                held.AdvanceSettled += Math.Min(payment.Amount, Math.Max(0m, held.AdvanceRemaining));
        }

        payment.Status = DocumentStatus.Cancelled;
        // Allocated amount is zeroed alongside removing the allocations, since their amounts were
        // already taken off the documents above.
        payment.AllocatedAmount = 0m;
        // A bounced cheque keeps its state; a pending cheque on a plain cancel is cleared.
        if (!chequeBounce && payment.ChequeStatus == ChequeStatus.Pending)
            payment.ChequeStatus = null;

        _db.PaymentAllocations.RemoveRange(payment.Allocations);
        var stamp = $"Cancelled{(note == null ? "" : $": {note}")}";
        // The cancel stamp goes in front of any existing note, and Clip keeps the combined note
        // within its length.
        payment.Note = Clip(string.IsNullOrWhiteSpace(payment.Note) ? stamp : $"{stamp} · {payment.Note}");

        // Everything above is saved in one go; a concurrent change refuses the whole cancel.
        return await _db.SaveGuardedAsync(
            $"This {kind} or a bill it settled was changed by someone else while it was " +
            $"being cancelled, so nothing was recorded. Reload it and try again.", ct);
    }
}
