/*
 * Handles a payment service's balance adjustments, stocktake count adjustments, invoice and bill
 * allocations, and cancellation entry points on one shared database context. Public entry points
 * wrap their core work in UnitOfWork.InTransactionAsync, and the adjust and transfer paths also go
 * through Idempotency.IdempotentAsync keyed by the client reference. StageAdjustmentAsync builds
 * the Payment, changes the account balance and posts the journal, but never saves.
 * AdjustBalanceCoreAsync saves right after staging, while StageCountAdjustmentAsync leaves the
 * save to its caller so the stock entry commits in the same save.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>Of two cheques drawn on the same (bank, number), the one a bounce should reverse —
    /// live first, nearest in date otherwise. Null when there are none.</summary>
    private static Payment? PickTwin(IEnumerable<Payment> twins, DateTimeOffset near) =>
        twins.OrderBy(p => p.Status == DocumentStatus.Cancelled ? 1 : 0)
             .ThenBy(p => Math.Abs((p.CreatedAtUtc - near).Ticks)).FirstOrDefault();

    /// <summary>
    /// Cuts text longer than 256 characters to its first 256; for example, a 300-character note
    /// keeps characters 0 to 255, and shorter text is returned as given.
    /// </summary>
    private static string? Clip(string text) => text.Length > 256 ? text[..256] : text;

    /// <summary>
    /// Runs the whole cancellation inside one transaction, so a failure partway leaves nothing
    /// committed.
    /// </summary>
    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token), ct);

    /// <summary>What owns a payment through its order or booking advance — so the history says why
    /// cancelling it is barred, however the advance happened.</summary>
    private async Task<string?> AdvanceOwnerAsync(Payment payment, CancellationToken ct)
    {
        // An absent note becomes empty so the StartsWith test in the query has a string to check.
        var note = payment.Note ?? "";
        var number = payment.Reference;
        // An open order matches if it links the payment as its advance, or if its number equals
        // the payment reference and the note carries the order-advance prefix; cancelled and
        // completed orders are skipped, and the lowest number wins.
        var order = await _db.Appointments.AsNoTracking()
            .Where(a => a.Status != AppointmentStatus.Cancelled && a.Status != AppointmentStatus.Completed
                        && (a.AdvancePaymentId == payment.Id || (number != null && a.Number == number && note.StartsWith("Advance for order "))))
            .OrderBy(a => a.Number).Select(a => a.Number).FirstOrDefaultAsync(ct);
        if (order != null) return $"order {order}";
        // Bookings are checked only when no order matched, using the same two matching rules;
        // cancelled and checked-out bookings are skipped.
        var booking = await _db.Bookings.AsNoTracking()
            .Where(b => b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.CheckedOut
                        && (b.AdvancePaymentId == payment.Id || (number != null && b.Number == number && note.StartsWith("Advance for booking "))))
            .OrderBy(b => b.Number).Select(b => b.Number).FirstOrDefaultAsync(ct);
        return booking == null ? null : $"booking {booking}";
    }

    public Task<Result<FinancialAccountDto>> AdjustBalanceAsync(AdjustBalanceInput input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => Idempotency.IdempotentAsync(_db, input.ClientRef, "payments.adjust", t => AdjustBalanceCoreAsync(input, t), token), ct);

    private async Task<Result<FinancialAccountDto>> AdjustBalanceCoreAsync(AdjustBalanceInput input, CancellationToken ct)
    {
        // The amount is converted with Money.ToPoisha before the positivity check, so that check
        // sees the converted value.
        input = input with { Amount = Money.ToPoisha(input.Amount) };
        if (input.Amount <= 0)
            return Error.Validation("Adjustment amount must be positive.");
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.AccountId, ct);
        if (account == null) return Error.NotFound("Account not found.");
        if (!account.IsActive) return Error.Validation("This account is inactive.");

        // A reduction stages an outgoing payment under ReduceMoneyRef; otherwise an incoming one
        // under AddMoneyRef. The counter ledger defaults to the opening-balance equity control.
        var posted = await StageAdjustmentAsync(account, input.Amount, !input.IsReduction, input.Date,
            input.Remarks, input.IsReduction ? ReduceMoneyRef : AddMoneyRef, ct);
        if (posted.IsFailure) return posted.Error;
        // One save commits the staged payment, the new balance and the tracked changes from
        // posting.
        await _db.SaveChangesAsync(ct);

        // The returned DTO carries the balance as changed by the staging step above.
        return Result.Success(new FinancialAccountDto(
            account.Id, account.Name, account.Type, account.AccountNumber,
            account.CurrentBalance, account.IsDefault, account.IsActive, null, null, false));
    }

    /// <summary>Stocktake hook: an adjustment for a count difference, on the Cash-Short &amp; Over
    /// ledger. Returns control with the Payment staged — committed with the stock entry, one save.</summary>
    public async Task<Result<Guid>> StageCountAdjustmentAsync(Guid accountId, decimal amount,
        bool isIn, DateOnly date, string? note, CancellationToken ct)
    {
        amount = Money.ToPoisha(amount);
        if (amount <= 0) return Error.Validation("Adjustment amount must be positive.");
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account == null) return Error.NotFound("Account not found.");
        if (!account.IsActive) return Error.Validation("This account is inactive.");

        // The Cash Short & Over expense ledger is looked up by code, or set up if missing, and is
        // used as the counter side instead of the default control.
        var shortOver = await _journal.EnsureAccountByCodeAsync(
            ShortOverCode, "Cash Short & Over", AccountType.Expense, NormalBalance.Debit, ControlAccountType.None, ct);
        // The list collects the staged Payment so its Id can be returned before any save.
        var staged = new List<Payment>();
        var posted = await StageAdjustmentAsync(account, amount, isIn, date, note,
            isIn ? AddMoneyRef : ReduceMoneyRef, ct, staged, counterLedgerId: shortOver);
        if (posted.IsFailure) return posted.Error;
        // Reached only on success, and on success StageAdjustmentAsync has always added the
        // payment, so index 0 exists.
        return Result.Success(staged[0].Id);
    }

    public Task<Result> TransferAsync(TransferMoneyInput input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => Idempotency.IdempotentAsync(_db, input.ClientRef, "payments.transfer", t => TransferCoreAsync(input, t), token), ct);

    /// <summary>Add or reduce money on an account: one Payment staged against the counter ledger
    /// (the adjustment control unless one is given), and its journal posted. Not saved here.</summary>
    private async Task<Result> StageAdjustmentAsync(FinancialAccount account, decimal amount, bool isIn,
        DateOnly date, string? note, string reference, CancellationToken ct,
        List<Payment>? staged = null, Guid? counterLedgerId = null)
    {
        // The posting branch is resolved first; if it fails, nothing has been staged yet.
        var branch = await _branch.PostThroughAccountAsync(account.Id, ct);
        if (branch.IsFailure) return Result.Failure(branch.Error);

        var payment = new Payment
        {
            BranchId = branch.Value,
            Number = await _numbering.NextAsync(isIn ? "RCV" : "PAY", date, ct),
            Direction = isIn ? PaymentDirection.In : PaymentDirection.Out,
            PartyId = null,
            FinancialAccountId = account.Id,
            Method = MethodFor(account.Type),
            Date = date,
            Amount = amount,
            AllocatedAmount = 0,
            Reference = reference,
            Note = note,
            Status = DocumentStatus.Posted,
        };
        _db.Payments.Add(payment);
        staged?.Add(payment);

        // Money taken out of an agent float releases the commission deferred on it.
        decimal released = 0;
        // Release applies only to money going out of an account that still holds deferred
        // commission.
        if (!isIn && account.DeferredCommission > 0)
        {
            // The account is locked, then reloaded, so the deferred amount and balance used below
            // are current and not the values loaded earlier.
            await UnitOfWork.LockDocumentAsync(_db, "agent-float", account.Id, ct);
            await _db.Entry(account).ReloadAsync(ct);
            // ReleaseFor gets the balance before and after this payment; the balance itself is
            // changed only afterwards, so the before value is still the reloaded one.
            released = DeferredRechargeCommission.ReleaseFor(account.DeferredCommission, amount,
                account.CurrentBalance, account.CurrentBalance - amount);
            account.DeferredCommission -= released;
            payment.DeferredReleased = released;
        }
        // For example, a 500 reduction on a balance of 2,000 leaves 1,500.
        account.CurrentBalance += isIn ? amount : -amount;

        var counter = counterLedgerId ?? await _journal.ResolveControlAccountAsync(ControlAccountType.OpeningBalanceEquity, ct);
        // Money in debits the account's ledger and credits the counter; money out reverses both.
        // For example, adding 500 gives debit 500 to the account ledger and credit 500 to the
        // counter.
        var lines = isIn
            ? new List<JournalLineInput>
            {
                new(account.LedgerAccountId, amount, 0, null, reference),
                new(counter, 0, amount, null, reference),
            }
            : new List<JournalLineInput>
            {
                new(counter, amount, 0, null, reference),
                new(account.LedgerAccountId, 0, amount, null, reference),
            };
        // Lines for any released commission are added to the same journal entry as the main pair.
        if (released > 0)
            lines.AddRange(await DeferredRechargeCommission.LinesAsync(_journal, released, ct));

        // The entry is posted as a manual journal, described by the reference followed by the
        // payment number.
        var posted = await _journal.PostAsync(date, JournalSource.Manual, null, null,
            $"{reference} {payment.Number}", lines, ct);
        return posted.IsFailure ? Result.Failure(posted.Error) : Result.Success();
    }

    /// <summary>
    /// Bank, mobile wallet and card accounts map to their own methods; every other account type is
    /// treated as cash.
    /// </summary>
    private static PaymentMethod MethodFor(FinancialAccountType type) => type switch
    {
        FinancialAccountType.Bank => PaymentMethod.Bank,
        FinancialAccountType.MobileWallet => PaymentMethod.MobileMoney,
        FinancialAccountType.Card => PaymentMethod.Card,
        _ => PaymentMethod.Cash,
    };

    /// <summary>Puts an allocated amount on the sales invoice or purchase bill it settles — a small
    /// rounding tolerance over the open due is accepted.</summary>
    private async Task<Result> ApplyAllocationToDocumentAsync(AllocationTargetType target, Guid docId,
        decimal amount, Guid? partyId, bool isIn, CancellationToken ct, bool foreignBill = false)
    {
        if (amount <= 0)
            return Result.Failure(Error.Validation("Each allocation must be a positive amount."));

        switch (target)
        {
            case AllocationTargetType.SalesInvoice:
            {
                if (!isIn)
                    return Result.Failure(Error.Validation("A payment out can't settle a sales invoice."));
                var invoice = await _db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == docId, ct);
                if (invoice == null)
                    return Result.Failure(Error.Validation("Allocated sales invoice not found."));
                // The party check runs only when a party id is given; without one, an invoice for
                // any customer is accepted.
                if (partyId is { } customerId && invoice.PartyId != customerId)
                    return Result.Failure(Error.Validation($"Invoice {invoice.Number} belongs to a different customer."));
                if (invoice.Status == DocumentStatus.Draft || invoice.Status == DocumentStatus.Cancelled)
                    return Result.Failure(Error.Validation($"Invoice {invoice.Number} is not open for payment."));
                // Allows up to 0.005 over the open due; with 100.00 open, 100.004 passes and
                // 100.01 is rejected.
                if (amount > invoice.OpenDue + 0.005m)
                    return Result.Failure(Error.Validation($"Invoice {invoice.Number} only has {Math.Max(0, invoice.OpenDue):0.##} left to pay."));
                // PaidAmount is raised first so RecomputeStatus sees the new total.
                invoice.PaidAmount += amount;
                invoice.RecomputeStatus();
                break;
            }
            case AllocationTargetType.Purchase:
            {
                if (isIn)
                    return Result.Failure(Error.Validation("A receipt can't settle a purchase bill."));
                var bill = await _db.Purchases.FirstOrDefaultAsync(p => p.Id == docId, ct);
                if (bill == null)
                    return Result.Failure(Error.Validation("Allocated purchase not found."));
                if (partyId is { } supplierId && bill.PartyId != supplierId)
                    return Result.Failure(Error.Validation($"Bill {bill.Number} belongs to a different supplier."));
                if (bill.Status == DocumentStatus.Draft || bill.Status == DocumentStatus.Cancelled)
                    return Result.Failure(Error.Validation($"Bill {bill.Number} is not open for payment."));
                // A bill in a foreign currency can be settled only when the caller passes
                // foreignBill.
                if (bill.Currency != null && !foreignBill)
                    return Result.Failure(Error.Validation($"Bill {bill.Number} is in {bill.Currency}. Pay it in {bill.Currency}, with the day's rate."));
                // The same 0.005 tolerance applies to bills as to invoices.
                if (amount > bill.OpenDue + 0.005m)
                    return Result.Failure(Error.Validation($"Bill {bill.Number} only has {Math.Max(0, bill.OpenDue):0.##} left to pay."));
                bill.PaidAmount += amount;
                bill.RecomputeStatus();
                break;
            }
            // Any target other than a sales invoice or a purchase bill is rejected.
            default:
                return Result.Failure(Error.Validation("Payments can only be allocated to sales invoices or purchase bills."));
        }
        return Result.Success();
    }

    /// <summary>
    /// Creates a payment for an LC retirement in its own transaction, passing the retirement on to
    /// CreateCoreAsync.
    /// </summary>
    internal Task<Result<PaymentDto>> CreateForLcRetirementAsync(CreatePayment input, LcRetirement lc, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token, lc), ct);

    /// <summary>
    /// Runs the normal cancellation in a transaction with fromLc set, so CancelCoreAsync knows the
    /// call comes from the LC side.
    /// </summary>
    internal Task<Result> CancelForLcAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token, fromLc: true), ct);
}
