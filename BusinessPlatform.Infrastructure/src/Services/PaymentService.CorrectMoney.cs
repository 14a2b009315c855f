using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    public PaymentService(AppDbContext db, INumberingService numbering,
        IJournalService journal, ICapitalService capital, IBranchAccess branch, IUserDirectory users, ICurrentUser currentUser)
    {
        _users = users;
        _currentUser = currentUser;
        _branch = branch;
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _capital = capital;
    }

    public Task<IReadOnlyList<FinancialAccountDto>> ListAccountsAsync(CancellationToken ct)
        => GetFinancialAccountsAsync(ct);

    private async Task<IReadOnlyList<FinancialAccountDto>> AllAccountsAsync(CancellationToken ct)
        => await _db.FinancialAccounts.AsNoTracking()
            .Select(a => new FinancialAccountDto(a.Id, a.Name, a.Type, a.AccountNumber,
                a.CurrentBalance, a.IsDefault, a.IsActive, a.BranchId, a.Provider, a.IsAgent))
            .ToListAsync(ct);

    public async Task<Result<FinancialAccountDto>> CreateAccountAsync(SaveFinancialAccount input, CancellationToken ct)
    {
        var name = input.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Account name is required.");
        if (await _db.FinancialAccounts.AnyAsync(a => a.Name == name, ct))
            return Error.Conflict("An account with this name already exists.");

        // A user pinned to a branch can only add accounts to that branch.
        var access = await _branch.GetAsync(ct);
        if (access.PinnedBranchId is { } pinned && input.BranchId is { } asked && asked != pinned)
            return Error.Forbidden("You can only add accounts to your own branch.");
        if (await UnknownBranchAsync(input.BranchId, ct)) return Error.Validation("That branch doesn't exist.");
        if (TypeRefusal(input) is { } refused) return refused;

        // A cash account is also a chart-of-accounts ledger account, so every payment/receipt can post a journal line against it
        // — otherwise money moves in and out with nothing for P&L / balance sheet to show.
        var taken = (await _db.Accounts.AsNoTracking().Where(a => a.Type == AccountType.Asset).Select(a => a.Code).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
        // Ledger codes for new cash accounts start at 1011 and take the first free asset code
        // upward. Example: with 1011 and 1012 taken, the new ledger gets 1013. Codes are compared
        // as exact strings.
        var next = 1011; while (taken.Contains(next.ToString())) next++;
        var ledger = new Account { Code = next.ToString(), Name = name, Type = AccountType.Asset, NormalBalance = NormalBalance.Debit, IsControl = false, IsSystem = false, IsActive = true };
        _db.Accounts.Add(ledger);

        // Only one financial account stays default: when the new one is default, every existing
        // default is cleared in the same save.
        if (input.IsDefault)
            foreach (var a in await _db.FinancialAccounts.Where(a => a.IsDefault).ToListAsync(ct)) a.IsDefault = false;
        var account = new FinancialAccount
        {
            BranchId = access.PinnedBranchId ?? input.BranchId, Name = name, Type = input.Type, AccountNumber = Clean(input.AccountNumber),
            LedgerAccountId = ledger.Id, OpeningBalance = input.OpeningBalance, CurrentBalance = input.OpeningBalance,
            IsDefault = input.IsDefault, IsActive = true,
            Provider = CleanProvider(input.Provider),
            // A mobile-finance wallet is always an agent account.
            IsAgent = input.Type == FinancialAccountType.MobileWallet || input.IsAgent == true,
        };
        _db.FinancialAccounts.Add(account);

        if (input.OpeningBalance != 0m)
        {
            // The opening entry posts to the account's branch, or to the current or default branch
            // when the account has none.
            _branch.PostingBranchId = account.BranchId ?? await _branch.CurrentOrDefaultAsync(ct);
            // Opening cash posts against the Opening Balance Equity CONTROL account (Financial tab) — not the
            // bare equity group header — so nothing ever lands on a level the system treats as a group.
            var equity = await _journal.ResolveControlAccountAsync(ControlAccountType.OpeningBalanceEquity, ct);
            var amt = Math.Abs(input.OpeningBalance);
            // A positive opening balance debits the new ledger and credits opening equity; a
            // negative one reverses the sides, using the absolute amount. Example: -500 posts 500
            // debit to equity and 500 credit to the ledger. A zero balance posts nothing.
            var lines = input.OpeningBalance > 0m
                ? new List<JournalLineInput> { new(ledger.Id, amt, 0m, null, "Opening balance"), new(equity, 0m, amt, null, "Opening balance") }
                : new List<JournalLineInput> { new(equity, amt, 0m, null, "Opening balance"), new(ledger.Id, 0m, amt, null, "Opening balance") };
            var posted = await _journal.PostAsync((await BusinessClock.TodayAsync(_db, ct)).Item1, JournalSource.Opening, null, account.Id, "Opening balance — " + name, lines, ct);
            // Returning here skips SaveChanges, so the account and its ledger entry are not stored
            // when the posting fails.
            if (posted.IsFailure) return posted.Error!;
        }
        await _db.SaveChangesAsync(ct);
        return Result.Success(new FinancialAccountDto(account.Id, account.Name, account.Type, account.AccountNumber,
            account.CurrentBalance, account.IsDefault, account.IsActive, account.BranchId, account.Provider, account.IsAgent));
    }

    // Corrects an add-money, reduce-money or a transfer without disturbing what the
    // money was later settled against. Supersede-and-replace: the old documents stay on
    // file as cancelled (with the reason) and carry a pointer forward to the new ones,
    // so the trail of what was recorded — and when — is never lost. Nothing that linked
    // to the old documents moves; a transfer's two legs are always corrected together.
    private async Task<Result<PaymentDto>> CorrectMoneyCoreAsync(Guid id, CorrectMoneyMovement input, CancellationToken ct)
    {
        // The amount is rounded to poisha before the check, so a value that rounds to zero is
        // refused.
        var amount = Money.ToPoisha(input.Amount);
        if (amount <= 0m) return Error.Validation("The amount must be more than zero.");
        if (input.Reason is { Length: > ReasonMax }) return Error.Validation($"Keep the reason under {ReasonMax} characters.");

        var probe = await _db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        if (probe is null) return Error.NotFound("Payment not found.");
        // Find the other half of a transfer before taking any lock, because the lock has to
        // cover both halves — locking one at a time is what lets two corrections of the same
        // transfer race into a transfer that no longer balances.
        Payment? lockTwin = IsTransferRef(probe.Reference) && probe.PartyId is null
            ? PickTwin(await TwinCandidates(probe).AsNoTracking().ToListAsync(ct), probe.CreatedAtUtc)
            : null;
        // Both halves of a transfer are locked in sorted id order, so two corrections that reach
        // the same pair always take the locks in the same sequence and one waits for the other.
        // Guid.Empty marks "no twin" and is filtered out rather than locked.
        foreach (var lockId in new[] { id, lockTwin?.Id ?? Guid.Empty }.Where(g => g != Guid.Empty).Order())
            await UnitOfWork.LockDocumentAsync(_db, "payment", lockId, ct);

        // The leg is read again after the lock is held, because the earlier probe may be stale;
        // every check below works on this fresh copy, not on the probe.
        var leg = await _db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        if (leg is null) return Error.NotFound("Payment not found.");
        if (await _branch.GuardDocumentAsync(leg.BranchId, ct) is { } denied) return denied;

        var transfer = IsTransferRef(leg.Reference);
        var what = transfer ? "transfer" : leg.Reference == ReduceMoneyRef ? "reduction" : "addition";
        // Party documents and documents raised from another origin are refused, and so is anything
        // that is neither a transfer nor an adjustment.
        if (leg.PartyId is not null || leg.OriginDocumentId is not null || !(transfer || IsAdjustRef(leg.Reference)))
            return Error.Validation("Only add money, reduce money and transfers are corrected here. A receipt or payment with a party is corrected from its own voucher.");
        if (leg.Status == DocumentStatus.Cancelled)
        {
            var why = leg.ReplacedByPaymentId is { } r
                ? $"This {what} was already corrected as {(await LinkAsync(r, ct))?.Number}. Open that one instead."
                : $"This {what} is cancelled, so there is nothing to correct.";
            return Error.Conflict(why);
        }
        // A cash-count difference belongs to the cash count, so it is cancelled there rather than edited here.
        if (await _db.CashCounts.AnyAsync(c => c.AdjustmentPaymentId == leg.Id, ct))
            return Error.Validation("এটি ক্যাশ মেলানোর ফারাক। সম্পাদনা নয় — বাতিল করে আবার গুনুন। · This is a cash-match difference. Cancel it and count again instead of editing it.");
        if (await ChangeWindow.CheckAsync(_db, leg.Date, leg.CreatedAtUtc, $"{what} {leg.Number}", "corrected", ct) is { } late) return late;

        Payment? twin = null;
        if (transfer)
        {
            twin = PickTwin(await TwinCandidates(leg).AsNoTracking().ToListAsync(ct), leg.CreatedAtUtc);
            if (twin is null)
                return Error.Conflict("The other half of this transfer could not be found, so it can't be corrected safely.");
            if (twin.Status == DocumentStatus.Cancelled)
                return Error.Conflict("This transfer is already cancelled.");
            if (await _db.Payments.AnyAsync(c => c.ChequeClearOutPaymentId == leg.Id || c.ChequeClearInPaymentId == leg.Id
                    || c.ChequeClearOutPaymentId == twin.Id || c.ChequeClearInPaymentId == twin.Id, ct))
                return Error.Conflict("This transfer is the bank clearing of a cheque, so it can't be edited. Cancel it (the cheque goes back to waiting) and clear the cheque again.");
            if (input.ToAccountId is null) return Error.Validation("Pick the account the money goes to.");
            if (input.ToAccountId == input.FinancialAccountId) return Error.Validation("Pick two different accounts to transfer between.");
        }

        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        DateOnly? movedTo = null;
        // Each old document may sit in a closed period. When the books lock moves a cancellation
        // date forward, the latest such date wins, so both legs of a transfer land on the same
        // open day. Example: legs dated the 3rd and 5th, with books closed through the 10th, give
        // the 11th if that is what the lock returns for both.
        foreach (var o in twin is null ? new[] { leg } : new[] { leg, twin })
        {
            var free = await BooksLock.CancelDateAsync(_db, o.BusinessId, o.FinancialAccountId, o.Date, o.CreatedAtUtc, today, ct);
            if (free != o.Date && (movedTo is null || free > movedTo)) movedTo = free;
        }
        // The requested date is used only when neither old document had its cancellation moved;
        // otherwise the replacement follows the moved date so it never falls inside a closed
        // period.
        var date = movedTo ?? input.Date;

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason!.Trim();
        var remarks = string.IsNullOrWhiteSpace(input.Remarks) ? null : input.Remarks!.Trim();

        // Give the balance back and close the old documents first; if that cannot be done
        // there is nothing to correct, and the new documents are never created.
        var voided = await CancelCoreAsync(id, new CancelDocument($"corrected{(reason is null ? "" : ", " + reason)}"), ct, false, false);
        if (voided.IsFailure) return voided.Error!;

        List<Payment> staged = [];
        if (transfer)
        {
            var moved = await TransferCoreAsync(new TransferMoneyInput(input.FinancialAccountId, input.ToAccountId!.Value, amount, date, remarks, null, false), ct, staged);
            if (moved.IsFailure) return moved.Error!;
        }
        else
        {
            var acct = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
            if (acct is null) return Error.NotFound("Account not found.");
            if (!acct.IsActive) return Error.Validation("This account is inactive.");
            var asIn = leg.Direction == PaymentDirection.In;
            var adjusted = await StageAdjustmentAsync(acct, amount, asIn, date, remarks, leg.Reference, ct, staged, null);
            if (adjusted.IsFailure) return adjusted.Error!;
            // Adjustments are saved here so the staged document has a stored identity before it is
            // linked back; the transfer path saves inside its own call.
            await _db.SaveChangesAsync(ct);
        }

        var olds = twin is null ? new[] { leg } : new[] { leg, twin };
        var oldIds = olds.Select(o => o.Id).ToList();
        // The old documents are loaded again with tracking, because leg and twin were read with
        // AsNoTracking and changing them would not be saved.
        var reloaded = await _db.Payments.Where(p => oldIds.Contains(p.Id)).ToListAsync(ct);
        var correctedAt = DateTimeOffset.UtcNow;
        Payment? answer = null;
        foreach (var old in olds)
        {
            // A transfer has one leg out and one leg in; an adjustment is a single document.
            var replacement = staged.FirstOrDefault(p => p.Direction == old.Direction);
            if (replacement is null)
                return Error.Conflict($"The corrected {what} could not be recorded, so nothing was changed. Reload and try again.");
            var replaced = reloaded.First(p => p.Id == old.Id);
            replacement.ReplacesPaymentId = old.Id;
            replaced.ReplacedByPaymentId = replacement.Id;
            // The new document keeps the creation time of the one it replaces.
            replacement.CreatedAtUtc = old.CreatedAtUtc;
            replacement.CorrectedAtUtc = correctedAt;
            if (old.Id == id) answer = replacement;
        }
        // This guarded save writes the forward and back links; a concurrency conflict turns into
        // the message shown instead of an exception.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, $"This {what} was changed by someone else while it was being corrected, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error!;
        return await DtoAsync(answer!.Id, ct);
    }

    /// <summary>The note the transfer was raised with, from a stored half's description.</summary>
    internal static string? TransferRemarks(string? stored, string prefix)
    {
        // A blank description gives no note. Text without the prefix comes back unchanged. After
        // the prefix, a leading " — " separator is dropped. Example: prefix "Transfer" with
        // "Transfer — rent" gives "rent", and "Transfer" alone gives null.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        if (!stored.StartsWith(prefix, StringComparison.Ordinal)) return stored;
        var note = stored[prefix.Length..];
        if (note.StartsWith(" — ", StringComparison.Ordinal)) note = note[3..];
        return string.IsNullOrWhiteSpace(note) ? null : note;
    }
}
