/*
 * Manages the business's own money accounts and records money moving through them. Account edits
 * and removals check names, branches, type rules and pending commission, then save once at the
 * end. A party receipt or payment changes the account and party balances, settles the chosen
 * documents, posts a balanced journal entry and saves under a concurrency guard. A transfer
 * between two accounts is written as a linked out leg and in leg, and clearing a received cheque
 * into another account reuses that transfer path. TwinCandidates finds the matching leg of a
 * transfer by its reference, direction and creation time.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Returns false for a null branch id, so "no branch" is accepted; it returns true only when an
    /// id is given and no branch row has it.
    /// </summary>
    private async Task<bool> UnknownBranchAsync(Guid? branchId, CancellationToken ct) =>
        branchId is { } b && !await _db.Branches.AsNoTracking()
                                             .AnyAsync(x => x.Id == b, ct);

    // A transfer's other leg: opposite reference and direction, same party, amount and day,
    // on a different account, written within half a minute of this one.
    private IQueryable<Payment> TwinCandidates(Payment leg)
    {
        // Any reference other than TransferOutRef is paired with TransferOutRef, so a leg without
        // a transfer reference still looks for an out leg.
        var otherRef = leg.Reference == TransferOutRef ? TransferInRef : TransferOutRef;
        var otherDir = leg.Direction == PaymentDirection.In ? PaymentDirection.Out : PaymentDirection.In;
        // The window is inclusive on both ends: a leg created at 12:00:10 matches twins created
        // from 11:59:40 to 12:00:40.
        var near = leg.CreatedAtUtc;
        // Returns an unexecuted query, so the caller decides whether to count, load or track the
        // matches.
        return from p in _db.Payments
               where p.Id != leg.Id
                   && p.PartyId == leg.PartyId
                   && p.Reference == otherRef
                   && p.Direction == otherDir
                   && p.Amount == leg.Amount
                   && p.Date == leg.Date
                   && p.FinancialAccountId != leg.FinancialAccountId
                   && p.CreatedAtUtc >= near.AddSeconds(-30)
                   && p.CreatedAtUtc <= near.AddSeconds(30)
               select p;
    }

    /// <summary>
    /// Checks the name, ownership, branch and type before copying the input onto the tracked
    /// account. Because the only save is at the end, an early refusal returns without saving the
    /// default or branch changes staged before it.
    /// </summary>
    public async Task<Result<FinancialAccountDto>> UpdateAccountAsync(Guid id, SaveFinancialAccount input, CancellationToken ct)
    {
        // The trimmed name is what gets validated, compared and stored, so "  Cash " and "Cash"
        // count as the same name.
        var name = input.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Account name is required.");

        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account == null) return Error.NotFound("Account not found.");

        // A branch-pinned user may only touch accounts that belong to their own branch.
        if ((await _branch.GetAsync(ct)).PinnedBranchId is { } mine && account.BranchId != mine)
            return Error.Forbidden("Only the owner can change an account that isn't your branch's.", null);

        // The uniqueness query runs only when the name actually changes, so saving an account
        // under its own name never conflicts with itself.
        if (account.Name != name && await _db.FinancialAccounts.AnyAsync(a => a.Id != id && a.Name == name, ct))
            return Error.Conflict("An account with this name already exists.", null);

        // Only an account that is becoming the default clears the flag on every other account,
        // which keeps at most one default once it is saved.
        if (input.IsDefault && !account.IsDefault)
        {
            foreach (var other in await _db.FinancialAccounts.Where(a => a.IsDefault && a.Id != id).ToListAsync(ct))
                other.IsDefault = false;
        }

        // SetBranch separates "leave the branch alone" from "set it", so a null BranchId with
        // SetBranch true moves the account to no branch.
        if (input.SetBranch && input.BranchId != account.BranchId)
        {
            // This second lookup refuses any pinned user, even for an account already in their own
            // branch.
            if ((await _branch.GetAsync(ct)).PinnedBranchId != null)
                return Error.Forbidden("Only the owner can move an account to another branch.", null);
            if (await UnknownBranchAsync(input.BranchId, ct))
                return Error.Validation("That branch doesn't exist.");
            account.BranchId = input.BranchId;
        }

        // Runs after the branch change but before any field is copied, so a refused type leaves
        // Name, Type and the flags untouched.
        if (TypeRefusal(input) is { } refusal) return refusal;

        // Switching to or from a recharge balance is only allowed while the ledger account is untouched.
        if ((input.Type == FinancialAccountType.Recharge) != (account.Type == FinancialAccountType.Recharge)
            && await _db.JournalLines.AnyAsync(l => l.AccountId == account.LedgerAccountId, ct))
            return Error.Conflict("This account already has transactions, so it can't be changed to or from a recharge balance. Add a new account instead.", null);

        // Only a switch from active to inactive is blocked by pending commission; an account that
        // is already inactive can be saved again.
        if (!input.IsActive && account.IsActive && account.DeferredCommission > 0)
            return Error.Validation(DeferredRefusal(account));

        account.Name = name;
        account.Type = input.Type;
        if (input.Provider != null) account.Provider = CleanProvider(input.Provider);
        // A recharge account is always an agent, whatever IsAgent says; for other types a null
        // IsAgent keeps the stored value.
        if (input.Type == FinancialAccountType.Recharge) account.IsAgent = true;
        else if (input.IsAgent is { } agent) account.IsAgent = agent;
        account.AccountNumber = Clean(input.AccountNumber);
        account.IsDefault = input.IsDefault;
        account.IsActive = input.IsActive;

        // The ledger account is renamed to match, so reports under the ledger show the same name
        // as the account.
        var ledger = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == account.LedgerAccountId, ct);
        if (ledger != null) ledger.Name = name;

        await _db.SaveChangesAsync(ct);
        return Result.Success(new FinancialAccountDto(account.Id, account.Name, account.Type, account.AccountNumber,
            account.CurrentBalance, account.IsDefault, account.IsActive, account.BranchId, account.Provider, account.IsAgent));
    }

    /// <summary>
    /// Refuses the default account, one with money in it, or one with unearned commission, then
    /// switches the account off rather than deleting the row.
    /// </summary>
    public async Task<Result> DeleteAccountAsync(Guid id, CancellationToken ct)
    {
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account == null) return Result.Failure(Error.NotFound("Account not found."));
        if (account.IsDefault)
            return Result.Failure(Error.Validation("The default account can't be removed — set another as default first."));
        // Anything within half a hundredth of zero counts as empty: a balance of 0.004 may be
        // removed, while 0.01 is refused.
        if (Math.Abs(account.CurrentBalance) > 0.005m)
            return Result.Failure(Error.Validation("This account still holds a balance — move it to zero before removing."));
        if (account.DeferredCommission > 0)
            return Result.Failure(Error.Validation(DeferredRefusal(account)));

        // Removal only switches the account off; its history stays.
        account.IsActive = false;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null so stored fields never hold empty strings.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The message shows the account name and the commission with up to two decimals, so 12.5
    /// prints as 12.5 and 12.00 as 12.
    /// </summary>
    private static string DeferredRefusal(FinancialAccount a) =>
        $"{a.Name}-এ DSR থেকে পাওয়া ৳{a.DeferredCommission:0.##} কমিশন এখনো আয় হয়নি, তাই এটি বন্ধ করা যাবে না। আগে এই লোড বিক্রি করুন। · {a.Name} still has {a.DeferredCommission:0.##} of DSR commission to earn, so it can't be switched off. Sell or move that load first.";

    /// <summary>
    /// Keeps only lowercase letters, digits and hyphens, then cuts to ChequeNoMax characters; "
    /// My-Wallet 2 " becomes "my-wallet2", and input with none of these characters becomes null.
    /// </summary>
    private static string? CleanProvider(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var kept = new string(s.Trim().ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-').ToArray());
        if (kept.Length == 0) return null;
        return kept.Length <= ChequeNoMax ? kept : kept.Substring(0, ChequeNoMax);
    }

    private static Error? TypeRefusal(SaveFinancialAccount input)
    {
        // Rejects a numeric value cast into the enum that matches no declared account type.
        if (!Enum.IsDefined(input.Type)) return Error.Validation("Unknown account type.");
        if (input.Type == FinancialAccountType.Recharge && input.IsDefault)
            return Error.Validation("A recharge balance can't be the default account.");
        return null;
    }

    private async Task<string?> NameAsync(Guid? userId, CancellationToken ct)
    {
        // A null or empty user id yields null without a lookup, and an id the user service does
        // not return also yields null.
        if (userId is not { } id || id == Guid.Empty) return null;
        var names = await _users.GetDisplayNamesAsync([id], ct);
        return names.GetValueOrDefault(id);
    }

    // The number of the sale or purchase a payment came from, whichever holds the id.
    private async Task<string?> OriginNumberAsync(Guid documentId, CancellationToken ct)
    {
        // Sales invoices are searched first, so a purchase number is returned only when no invoice
        // has the id; null means neither has it.
        var number = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == documentId).Select(i => i.Number).FirstOrDefaultAsync(ct);
        if (number == null)
            number = await _db.Purchases.AsNoTracking()
                .Where(b => b.Id == documentId).Select(b => b.Number).FirstOrDefaultAsync(ct);
        return number;
    }

    /// <summary>
    /// Each retry calls CreateCoreAsync again with a fresh token, so the ClientRef check,
    /// validation and numbering all run again, with 3 as the retry count.
    /// </summary>
    public Task<Result<PaymentDto>> CreateAsync(CreatePayment input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync<Result<PaymentDto>>(_db,
            token => CreateCoreAsync(input, token), ct, 3);

    /// <summary>
    /// Records one receipt or payment with a party: the money moves through the account, the
    /// allocations go onto the documents they settle, the rest stays with the party as credit,
    /// and the journal is posted under "Payment {number}", which is what a cancel reverses.
    /// </summary>
    private async Task<Result<PaymentDto>> CreateCoreAsync(CreatePayment input, CancellationToken ct, LcRetirement? lc = null)
    {
        if (input is null) return Error.Validation("Send the payment.");
        // A retry of a click already recorded returns what that click recorded.
        if (input.ClientRef is { } clientRef
            && await _db.Payments.AsNoTracking().Where(p => p.ClientRef == clientRef).Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct) is { } done)
            return await DtoAsync(done, ct);

        if (input.PartyId is not { } partyId)
            return Error.Validation("Choose who the money is with. To add or take out money without a party, adjust the account instead.");
        var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == partyId, ct);
        if (party is null) return Error.Validation("Party not found.");
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (account is null) return Error.NotFound("Account not found.");
        if (!account.IsActive) return Error.Validation("This account is inactive.");
        // The drawer guard and the branch resolved from the account both come before any write;
        // the branch id found here is used for the payment and for the journal posting.
        if (await _branch.GuardDrawerAsync(account.Id, ct) is { } drawerDenied) return drawerDenied;
        var branch = await _branch.PostThroughAccountAsync(account.Id, ct);
        if (branch.IsFailure) return branch.Error;

        var cheque = ChequeDetails(input);
        if (cheque.Error is { } chequeError) return chequeError;
        if (input.Note is { Length: > 500 }) return Error.Validation("Keep the note under 500 characters.");

        var isIn = input.Direction == PaymentDirection.In;
        // A payment counts as foreign when a foreign amount is sent or a letter-of-credit
        // retirement is passed in; its local amount then comes from the prepared settlement.
        var foreign = input.ForeignAmount is not null || lc is not null;
        FxSettle? fx = null;
        decimal amount;
        if (foreign)
        {
            var prepared = await PrepareForeignAsync(input, lc, ct);
            if (prepared.IsFailure) return prepared.Error;
            fx = prepared.Value;
            amount = fx.Cleared;
        }
        else
        {
            // The amount is rounded to poisha before the zero check, so any input that rounds to
            // zero or below is refused.
            amount = Money.ToPoisha(input.Amount);
            if (amount <= 0m) return Error.Validation("The amount must be more than zero.");
        }

        // A foreign payment ignores the input allocations and settles its own purchase for the
        // whole cleared amount.
        var allocations = fx is not null
            ? [new PaymentAllocationInput(AllocationTargetType.Purchase, fx.Purchase.Id, amount)]
            : input.Allocations ?? [];
        var allocated = allocations.Sum(a => Money.ToPoisha(a.Amount));
        // Each share is rounded before summing. Against an amount of 100, shares of 60 and 40.01
        // total 100.01, which exceeds 100.005 and is refused.
        if (allocated > amount + 0.005m)
            return Error.Validation($"The allocations come to {allocated:0.##}, more than the {amount:0.##} paid.");

        // The owner's own money goes into the account first, so the account can pay this out.
        if (!isIn && input.OwnerTopUp is { Amount: > 0 } topUp)
        {
            if (OwnerTopUpGuard.Validate(topUp.Amount, account) is { } topUpError) return topUpError;
            if (topUp.FinancialAccountId is { } topUpAccount && topUpAccount != account.Id) return OwnerTopUpGuard.SameAccount(account);
            var capitalIn = await _capital.PostOwnerCapitalInAsync(account, topUp.Amount, input.Date, "Owner's money for a payment", ct);
            if (capitalIn.IsFailure) return capitalIn.Error;
        }

        // The number is drawn with an RCV prefix for receipts and PAY for payments. A cheque
        // number marks the payment as a pending cheque, while other payments carry no cheque
        // status.
        var payment = new Payment
        {
            BranchId = branch.Value,
            Number = await _numbering.NextAsync(isIn ? "RCV" : "PAY", input.Date, ct),
            Direction = input.Direction,
            PartyId = partyId,
            FinancialAccountId = account.Id,
            Method = input.Method,
            Date = input.Date,
            Amount = amount,
            Reference = string.IsNullOrWhiteSpace(input.Reference) ? null : input.Reference.Trim(),
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            ClientRef = input.ClientRef,
            JobId = input.JobId,
            ChequeNo = cheque.ChequeNo,
            ChequeBank = cheque.ChequeBank,
            ChequeDate = cheque.ChequeDate,
            ChequeStatus = cheque.ChequeNo is null ? null : ChequeStatus.Pending,
            Status = DocumentStatus.Posted,
        };
        if (fx is not null)
        {
            payment.ForeignCurrency = fx.Currency;
            payment.ForeignAmount = fx.Foreign;
            payment.ExchangeRate = fx.Rate;
            payment.FxDifference = fx.Diff;
            payment.FxAccountOut = fx.AccountOut;
        }
        _db.Payments.Add(payment);

        // Each share is applied to its document before it is recorded on the payment. A failure
        // returns before the final save, so none of the staged allocations are saved.
        foreach (var a in allocations)
        {
            var share = Money.ToPoisha(a.Amount);
            var applied = await ApplyAllocationToDocumentAsync(a.TargetType, a.TargetDocumentId, share, partyId, isIn, ct, fx is not null);
            if (applied.IsFailure) return applied.Error;
            payment.Allocations.Add(new PaymentAllocation { TargetType = a.TargetType, TargetDocumentId = a.TargetDocumentId, AllocatedAmount = share });
            payment.AllocatedAmount += share;
        }

        // A receipt brings the money into the account and lowers what the party owes; a payment
        // takes it out (at the account-side amount of a foreign payment) and raises it.
        account.CurrentBalance += isIn ? amount : -(fx?.AccountOut ?? amount);
        party.Balance += isIn ? -amount : amount;

        // A vendor always posts to payables. A party that is both vendor and customer posts to
        // payables when paying and to receivables when receiving, and every other kind posts to
        // receivables.
        var control = await _journal.ResolveControlAccountAsync(
            party.Kind == PartyKind.Vendor || (party.Kind == PartyKind.Both && !isIn)
                ? ControlAccountType.AccountsPayable : ControlAccountType.AccountsReceivable, ct);
        // A receipt debits the cash or bank ledger and credits the control account tagged with the
        // party. A payment reverses both sides, so each entry balances at the amount.
        var lines = isIn
            ? new List<JournalLineInput>
            {
                new(account.LedgerAccountId, amount, 0m, null, "Cash/Bank received"),
                new(control, 0m, amount, partyId, payment.Note),
            }
            : new List<JournalLineInput>
            {
                new(control, amount, 0m, partyId, payment.Note),
                new(account.LedgerAccountId, 0m, amount, null, "Cash/Bank paid"),
            };
        // Foreign payments get extra lines from the settlement, added to the same list before it
        // is posted.
        if (fx is not null) await ApplyForeignLegsAsync(lines, fx, account.LedgerAccountId, amount, ct);

        // The account's branch is placed on the branch context just before posting, so the entry
        // uses the branch resolved earlier rather than the user's own branch.
        _branch.PostingBranchId = branch.Value;
        var posted = await _journal.PostAsync(input.Date, JournalSource.Manual, null, null, $"Payment {payment.Number}", lines, ct);
        if (posted.IsFailure) return posted.Error;

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "A bill this money settles was changed by someone else while it was being recorded, so nothing was saved. Reload and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return await DtoAsync(payment.Id, ct);
    }

    /// <summary>
    /// Moves money between two of the business's own accounts: a "Transfer out" payment on the
    /// source and a "Transfer in" receipt on the destination, written together, each posted
    /// against the money-in-transfer ledger so the two entries net to one move.
    /// </summary>
    private async Task<Result> TransferCoreAsync(TransferMoneyInput input, CancellationToken ct, List<Payment>? staged = null)
    {
        // Both legs use the rounded amount, so a transfer of 0.004 rounds to zero and is refused.
        var amount = Money.ToPoisha(input.Amount);
        if (amount <= 0m) return Result.Failure(Error.Validation("The amount must be more than zero."));
        if (input.FromAccountId == input.ToAccountId)
            return Result.Failure(Error.Validation("Pick two different accounts to transfer between."));
        var from = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FromAccountId, ct);
        var to = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.ToAccountId, ct);
        if (from is null || to is null) return Result.Failure(Error.NotFound("Account not found."));
        if (!from.IsActive || !to.IsActive) return Result.Failure(Error.Validation("This account is inactive."));
        if (await _branch.GuardDrawerAsync(from.Id, ct) is { } fromDenied) return Result.Failure(fromDenied);
        if (await _branch.GuardDrawerAsync(to.Id, ct) is { } toDenied) return Result.Failure(toDenied);

        var remarks = string.IsNullOrWhiteSpace(input.Remarks) ? "" : " — " + input.Remarks.Trim();
        // The transit ledger is looked up by code and created if missing, so both legs always have
        // a common counter-account.
        var transit = await _journal.EnsureAccountByCodeAsync("1090", "Money in transfer", AccountType.Asset, NormalBalance.Debit, ControlAccountType.None, ct);
        var legs = new List<Payment>();
        // The out leg is staged before the in leg, and both calls append to legs, so index 0 is
        // read as the out leg and index 1 as the in leg.
        var outLeg = await StageAdjustmentAsync(from, amount, false, input.Date, Clip("Transfer to " + to.Name + remarks),
            TransferOutRef, ct, legs, transit);
        if (outLeg.IsFailure) return outLeg;
        var inLeg = await StageAdjustmentAsync(to, amount, true, input.Date, Clip("Transfer from " + from.Name + remarks),
            TransferInRef, ct, legs, transit);
        if (inLeg.IsFailure) return inLeg;
        // Both legs carry the same creation time, so each finds the other as its twin.
        legs[1].CreatedAtUtc = legs[0].CreatedAtUtc = DateTimeOffset.UtcNow;
        // A caller that passes a list receives both staged legs, whose ids it can read after the
        // save below.
        staged?.AddRange(legs);

        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "An account in this transfer was changed by someone else, so nothing was moved. Reload and try again.", ct);
    }

    /// <summary>
    /// Marks a cheque cleared. A received cheque's money moves from the account that held it to
    /// the account it was paid into, when that is another account.
    /// </summary>
    private async Task<Result<PaymentDto>> ClearChequeCoreAsync(Guid id, ClearCheque input, CancellationToken ct)
    {
        // The payment is locked before it is read, so two clears of the same cheque run one after
        // the other and the second takes the already-cleared path.
        await UnitOfWork.LockDocumentAsync(_db, "payment", id, ct);
        var p = await _db.Payments.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return Error.NotFound("Payment not found.");
        if (p.ChequeStatus is null) return Error.Validation("This payment is not a cheque.");
        if (await _branch.GuardDocumentAsync(p.BranchId, ct) is { } branchDenied) return branchDenied;
        // Clearing twice returns the cheque unchanged.
        if (p.ChequeStatus == ChequeStatus.Cleared) return await DtoAsync(id, ct);
        if (p.ChequeStatus == ChequeStatus.Bounced) return Error.Conflict("This cheque bounced, so it can't clear.");
        if (p.Status == DocumentStatus.Cancelled) return Error.Conflict("This cheque's payment was cancelled, so it can't clear.");

        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // With no date given, today is used. Any date given must fall between the day the cheque
        // was taken and today, inclusive.
        var on = input.Date ?? today;
        if (on > today) return Error.Validation("A cheque can't be marked cleared on a future date.");
        if (on < p.Date) return Error.Validation("A cheque can't clear before the day it was taken.");

        // Money moves only for a received cheque with a different destination account; a paid
        // cheque, or one cleared into its own account, only changes status.
        if (p.Direction == PaymentDirection.In && input.ToAccountId is { } toAccount && toAccount != p.FinancialAccountId)
        {
            var legs = new List<Payment>();
            // TransferCoreAsync saves its two legs itself, before the cheque's status is set and
            // saved below.
            var moved = await TransferCoreAsync(new TransferMoneyInput(p.FinancialAccountId, toAccount, p.Amount, on,
                $"cheque {p.ChequeNo} ({p.Number}) cleared"), ct, legs);
            if (moved.IsFailure) return moved.Error;
            // Storing both leg ids links the cheque to the transfer it caused.
            p.ChequeClearOutPaymentId = legs[0].Id;
            p.ChequeClearInPaymentId = legs[1].Id;
        }

        p.ChequeStatus = ChequeStatus.Cleared;
        p.ChequeSettledOn = on;
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, "This cheque was changed by someone else while it was being cleared, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return await DtoAsync(id, ct);
    }
}
