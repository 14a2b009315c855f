/*
 * Handles the cheque side of payments. It checks cheque details on a new payment, marks a cheque
 * bounced, bills and takes back a bounce charge, and sends money corrections through a replay key.
 * Each public entry point runs its core method inside UnitOfWork.InTransactionAsync, so the locks,
 * checks, journal posting and the final save commit or fail together. Bouncing a cheque first
 * cancels the payment through CancelCoreAsync and only then posts any charge. The charge and its
 * undo are joined by the BounceChargeMemo plus payment number string and by the ChequeBounceCharge
 * and ChequeBounceChargeOn markers, which the post sets and the undo clears.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Length caps applied by ChequeDetails after Clean, so the limit counts the cleaned text and
    /// not the raw input.
    /// </summary>
    private const int ChequeNoMax = 40;
    private const int ChequeBankMax = 100;

    // Names the posted charge, so the undo can find the entry it reverses.
    internal const string BounceChargeMemo = "Cheque bounce charge ";

    /// <summary>
    /// Every method shown sets _branch.PostingBranchId just before it calls _journal, so the
    /// posting is made under the payment's branch.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    private readonly ICapitalService _capital;
    private readonly IBranchAccess _branch;
    private readonly IUserDirectory _users;
    private readonly ICurrentUser _currentUser;

    private const int ReasonMax = 150;
    /// <summary>
    /// IsAdjustRef and IsTransferRef compare references against these exact strings, so a different
    /// spelling or case matches neither.
    /// </summary>
    private const string AddMoneyRef = "Add money";
    private const string ReduceMoneyRef = "Reduce money";
    private const string TransferOutRef = "Transfer out";
    private const string TransferInRef = "Transfer in";
    private const string ClearedChequeRefusal = "This cheque was cleared by the bank, so it can't be cancelled. Record a payment to the party for the amount instead.";
    internal const string ShortOverCode = "6960";
    internal const string FxMarginMemo = "LC margin used";

    /// <summary>
    /// The result is either an Error with the three detail fields null, or the details with Error
    /// null, so a caller can test Error alone. A non-cheque payment returns all four as null and is
    /// never rejected.
    /// </summary>
    private static (string? ChequeNo, string? ChequeBank, DateOnly? ChequeDate, Error? Error) ChequeDetails(CreatePayment input)
    {
        // Only a cheque carries chequebook details; nothing to reject, nothing to keep.
        if (input.Method != PaymentMethod.Cheque)
        {
            return (null, null, null, null);
        }

        // A number that Clean reduces to null counts as missing. The bank name may be null, but
        // when it is given it must fit ChequeBankMax.
        var no = Clean(input.ChequeNo);
        if (no is null)
        {
            return (null, null, null, Error.Validation("Enter the cheque number."));
        }

        if (no.Length > ChequeNoMax)
        {
            return (null, null, null, Error.Validation($"Keep the cheque number under {ChequeNoMax} characters."));
        }

        var bank = Clean(input.ChequeBank);
        if (bank is not null && bank.Length > ChequeBankMax)
        {
            return (null, null, null, Error.Validation($"Keep the bank name under {ChequeBankMax} characters."));
        }

        // With no cheque date given, the payment date is used, and that always passes the next
        // check.
        var date = input.ChequeDate ?? input.Date;

        // A cheque dated more than a year after the payment is refused as a likely typo.
        if (date > input.Date.AddYears(1))
        {
            return (null, null, null, Error.Validation("The cheque date is more than a year after the payment. Check the date."));
        }

        return (no, bank, date, null);
    }

    /// <summary>
    /// Records that a cheque cleared.
    /// </summary>
    public Task<Result<PaymentDto>> ClearChequeAsync(Guid id, ClearCheque? input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => ClearChequeCoreAsync(id, input ?? new(null, null), token), ct);

    /// <summary>
    /// Adds the charge to the customer's balance and posts a debit to receivables for the party and
    /// a credit to income. Nothing is saved here: the caller's save in the same transaction
    /// persists the balance and the markers. If this returns a failure, the transaction is expected
    /// to discard the balance change.
    /// </summary>
    private async Task<Result> PostBounceChargeAsync(Payment p, decimal charge, DateOnly on, CancellationToken ct)
    {
        var party = await _db.Parties.FirstOrDefaultAsync(x => x.Id == p.PartyId, ct);
        if (party is null)
        {
            return Result.Failure(Error.Validation("Party not found."));
        }

        // A bounce charge is billed to a customer; a supplier's cheque takes none.
        if (party.Kind == PartyKind.Vendor)
        {
            return Result.Failure(Error.Validation("A bounce charge is billed to a customer. This cheque is with a supplier."));
        }

        // The customer's balance goes up by the charge before the journal posts it.
        var creditCarveOut = party.Balance;
        party.Balance += charge;
        await PartyCreditRelease.CustomerAsync(_db, party.Id, creditCarveOut, charge, ct);

        var accountsReceivable = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
        // Receivables must already resolve, but the income account is ensured with the code, name,
        // type and normal balance given here.
        var income = await _journal.EnsureControlAccountAsync(
            ControlAccountType.ChequeBounceRecovery, "4970", "Cheque bounce charges recovered",
            AccountType.Income, NormalBalance.Credit, ct);
        var posted = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // The posting date comes from the requested bounce date and today's business date, both
        // passed to BooksLock.
        var date = await BooksLock.ReversalDateAsync(_db, p.BusinessId, on, posted, ct);

        var memo = $"Cheque {p.ChequeNo} bounce charge";
        _branch.PostingBranchId = p.BranchId;
        // The entry's memo is BounceChargeMemo plus the payment number, the exact string the undo
        // passes to ReverseUntaggedAsync. The per-line memo holds the cheque number for display
        // only.
        var result = await _journal.PostAsync(date, JournalSource.Manual, null, null, BounceChargeMemo + p.Number,
        [
            new JournalLineInput(accountsReceivable, charge, 0m, party.Id, memo),
            new JournalLineInput(income, 0m, charge, null, memo)
        ], ct);

        if (result.IsFailure)
        {
            return Result.Failure(result.Error);
        }

        // The marker on the cheque records the charge and the date it was booked on,
        // which the undo uses to find and reverse the entry.
        p.ChequeBounceCharge = charge;
        p.ChequeBounceChargeOn = date;
        return Result.Success();
    }

    /// <summary>
    /// Takes back the charge that was posted when a cheque bounced.
    /// </summary>
    public Task<Result<PaymentDto>> UndoBounceChargeAsync(Guid id, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => UndoBounceChargeCoreAsync(id, token), ct);

    /// <summary>
    /// The party id is read without tracking and before any lock, so the party lock can come before
    /// the payment lock. A payment with no party skips that lock.
    /// </summary>
    private async Task<Result<PaymentDto>> UndoBounceChargeCoreAsync(Guid id, CancellationToken ct)
    {
        // The charge is a movement of the party balance, so the party is locked first.
        var partyLock = await _db.Payments.AsNoTracking().Where(x => x.Id == id).Select(x => x.PartyId).FirstOrDefaultAsync(ct);
        if (partyLock is { } onParty)
        {
            await UnitOfWork.LockDocumentAsync(_db, "party", onParty, ct);
        }

        await UnitOfWork.LockDocumentAsync(_db, "payment", id, ct);
        var p = await _db.Payments.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null)
        {
            return Error.NotFound("Payment not found.");
        }

        if (await _branch.GuardDocumentAsync(p.BranchId, ct) is { } branchDenied)
        {
            return branchDenied;
        }

        // All three must hold: the cheque is bounced and both markers are set. The pattern also
        // binds the stored charge and its booking date for the steps below.
        if (p.ChequeStatus != ChequeStatus.Bounced || p.ChequeBounceCharge is not { } charge || p.ChequeBounceChargeOn is not { } postedOn)
        {
            return Error.Conflict("This cheque has no bounce charge to take back.");
        }

        var party = await _db.Parties.FirstOrDefaultAsync(x => x.Id == p.PartyId, ct);
        if (party is null)
        {
            return Error.Validation("Party not found.");
        }

        var posted = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // The reversal is dated from the day the charge was booked, not from the bounce date.
        var date = await BooksLock.ReversalDateAsync(_db, p.BusinessId, postedOn, posted, ct);
        _branch.PostingBranchId = p.BranchId;
        // The entry is found by the same memo string and the stored booking date that
        // PostBounceChargeAsync recorded.
        var reversed = await _journal.ReverseUntaggedAsync(
            BounceChargeMemo + p.Number, postedOn, date, Clip($"Bounce charge taken back, cheque {p.ChequeNo} ({p.Number})"), ct);
        if (reversed.IsFailure)
        {
            return reversed.Error;
        }

        // Clearing both markers means a second undo stops at the Conflict check above instead of
        // reversing or reducing the balance twice.
        party.Balance -= charge;
        p.ChequeBounceCharge = null;
        p.ChequeBounceChargeOn = null;
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, "This cheque was changed by someone else while its charge was being taken back, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure)
        {
            return saved.Error;
        }

        return await DtoAsync(id, ct);
    }

    /// <summary>
    /// Records that a cheque came back unpaid.
    /// </summary>
    public Task<Result<PaymentDto>> BounceChequeAsync(Guid id, BounceCheque? input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => BounceChequeCoreAsync(id, input ?? new(null, null, null), token), ct);

    /// <summary>
    /// The checks run in order: not a cheque, branch access, already bounced, cleared, payment
    /// cancelled, then date, reason and charge. Only after all pass does anything change.
    /// </summary>
    private async Task<Result<PaymentDto>> BounceChequeCoreAsync(Guid id, BounceCheque input, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "payment", id, ct);
        var p = await _db.Payments.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null)
        {
            return Error.NotFound("Payment not found.");
        }

        if (p.ChequeStatus is null)
        {
            return Error.Validation("This payment is not a cheque.");
        }

        if (await _branch.GuardDocumentAsync(p.BranchId, ct) is { } branchDenied)
        {
            return branchDenied;
        }

        // A repeated bounce returns the current state unchanged, so a retried request neither
        // cancels again nor bills a second charge.
        if (p.ChequeStatus == ChequeStatus.Bounced)
        {
            return await DtoAsync(id, ct);
        }

        if (p.ChequeStatus == ChequeStatus.Cleared)
        {
            return Error.Conflict("This cheque was cleared by the bank, so it can't bounce.");
        }

        // A cheque on a cancelled payment has no movement left to unwind.
        if (p.Status == DocumentStatus.Cancelled)
        {
            return Error.Conflict("This cheque's payment was cancelled, so it can't bounce.");
        }

        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // The bounce date defaults to today and must fall between the payment date and today, both
        // inclusive.
        var on = input.Date ?? today;
        if (on > today)
        {
            return Error.Validation("A cheque can't be marked bounced on a future date.");
        }

        if (on < p.Date)
        {
            return Error.Validation("A cheque can't bounce before the day it was taken.");
        }

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        if (reason is null)
        {
            return Error.Validation("Say why the cheque bounced.");
        }

        // The charge is rounded by Money.ToPoisha, and no charge means zero. The negative test
        // reads the raw input, so a negative amount is refused whatever the rounding gives.
        var charge = input.Charge is { } asked ? Money.ToPoisha(asked) : 0m;
        if (input.Charge is < 0m)
        {
            return Error.Validation("The bounce charge can't be negative.");
        }
        if (charge > 0m)
        {
            // A charge is allowed only on incoming money from a party. It may equal the cheque
            // amount: with a cheque of 5,000, a charge of 5,000 passes and 5,000.01 is refused.
            if (p.Direction != PaymentDirection.In || p.PartyId is null)
            {
                return Error.Validation("A bounce charge is billed to the customer whose cheque it was.");
            }

            if (charge > p.Amount)
            {
                return Error.Validation("The bounce charge can't be more than the cheque.");
            }
        }

        // The ordinary cancel reverses the payment's entries.
        var bounced = await CancelCoreAsync(id, new("Cheque bounced, " + reason), ct, true, false);
        if (bounced.IsFailure)
        {
            return bounced.Error;
        }

        if (charge > 0m)
        {
            var billed = await PostBounceChargeAsync(p, charge, on, ct);
            if (billed.IsFailure)
            {
                return billed.Error;
            }
        }

        // The cheque is marked only after the cancel and the charge succeed. An empty user id is
        // stored as null.
        p.ChequeStatus = ChequeStatus.Bounced;
        p.ChequeSettledOn = on;
        p.ChequeBouncedByUserId = _currentUser.UserId == Guid.Empty ? null : _currentUser.UserId;
        p.ChequeBouncedAtUtc = DateTimeOffset.UtcNow;
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, "This cheque was changed by someone else while it was being marked bounced, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure)
        {
            return saved.Error;
        }

        return await DtoAsync(id, ct);
    }

    /// <summary>
    /// Corrects a posted payment.
    /// </summary>
    public Task<Result<PaymentDto>> CorrectAsync(Guid id, CorrectPayment? input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CorrectCoreAsync(id, input, token), ct);

    private static bool IsTransferRef(string reference)
        => reference == TransferOutRef || reference == TransferInRef;

    private static bool IsAdjustRef(string reference)
        => reference == AddMoneyRef || reference == ReduceMoneyRef;

    /// <summary>
    /// The key check runs before any transaction opens, so a refused request locks nothing.
    /// Idempotency runs the core under the transaction's token, keyed by ClientRef within the
    /// "payments.correct-money" scope.
    /// </summary>
    public Task<Result<PaymentDto>> CorrectMoneyAsync(Guid id, CorrectMoneyMovement input, CancellationToken ct)
    {
        // Without the key there is no replay, so a retried instruction would correct the
        // money twice.
        if (input is null || input.ClientRef == Guid.Empty)
        {
            return Task.FromResult<Result<PaymentDto>>(Error.Validation("A correction needs its own reference, so a retry can never record the money twice."));
        }

        return UnitOfWork.InTransactionAsync(_db, token => Idempotency.IdempotentAsync(_db, input.ClientRef, "payments.correct-money",
            t => CorrectMoneyCoreAsync(id, input, t), token), ct);
    }
}
