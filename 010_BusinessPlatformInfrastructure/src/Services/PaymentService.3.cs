using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    private async Task<bool> UnknownBranchAsync(Guid? branchId, CancellationToken ct) =>
        branchId is { } b && !await _db.Branches.AsNoTracking()
                                             .AnyAsync(x => x.Id == b, ct);

    // A transfer's other leg: opposite reference and direction, same party, amount and day,
    // on a different account, written within half a minute of this one.
    private IQueryable<Payment> TwinCandidates(Payment leg)
    {
        // Any leg that isn't TransferOutRef is paired with TransferOutRef, and any direction that
        // isn't In is paired with In.
        var otherRef = leg.Reference == TransferOutRef ? TransferInRef : TransferOutRef;
        var otherDir = leg.Direction == PaymentDirection.In ? PaymentDirection.Out : PaymentDirection.In;
        var near = leg.CreatedAtUtc;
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

    public async Task<Result<FinancialAccountDto>> UpdateAccountAsync(Guid id, SaveFinancialAccount input, CancellationToken ct)
    {
        var name = input.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Account name is required.");

        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account == null) return Error.NotFound("Account not found.");

        // A branch-pinned user may only touch accounts that belong to their own branch.
        if ((await _branch.GetAsync(ct)).PinnedBranchId is { } mine && account.BranchId != mine)
            return Error.Forbidden("Only the owner can change an account that isn't your branch's.", null);

        // The uniqueness check only runs when the name really changes, so saving an account under
        // its own name never conflicts with itself.
        if (account.Name != name && await _db.FinancialAccounts.AnyAsync(a => a.Id != id && a.Name == name, ct))
            return Error.Conflict("An account with this name already exists.", null);

        if (input.IsDefault && !account.IsDefault)
        {
            // Clearing every other default first keeps at most one default account once the save
            // below commits.
            foreach (var other in await _db.FinancialAccounts.Where(a => a.IsDefault && a.Id != id).ToListAsync(ct))
                other.IsDefault = false;
        }

        // SetBranch separates "leave the branch alone" from "set it to null", since a null
        // BranchId is itself a valid target.
        if (input.SetBranch && input.BranchId != account.BranchId)
        {
            if ((await _branch.GetAsync(ct)).PinnedBranchId != null)
                return Error.Forbidden("Only the owner can move an account to another branch.", null);
            // A null target passes this check, which lets the owner unpin an account from every
            // branch.
            if (await UnknownBranchAsync(input.BranchId, ct))
                return Error.Validation("That branch doesn't exist.");
            account.BranchId = input.BranchId;
        }

        // This runs after the default and branch edits above, but a refusal returns before
        // SaveChangesAsync, so none of those tracked changes are stored.
        if (TypeRefusal(input) is { } refusal) return refusal;

        // Switching to or from a recharge balance is only allowed while the ledger account is untouched.
        if ((input.Type == FinancialAccountType.Recharge) != (account.Type == FinancialAccountType.Recharge)
            && await _db.JournalLines.AnyAsync(l => l.AccountId == account.LedgerAccountId, ct))
            return Error.Conflict("This account already has transactions, so it can't be changed to or from a recharge balance. Add a new account instead.", null);

        // Only the switch from active to inactive is blocked; an account that is already inactive
        // can still be edited while it carries deferred commission.
        if (!input.IsActive && account.IsActive && account.DeferredCommission > 0)
            return Error.Validation(DeferredRefusal(account));

        account.Name = name;
        account.Type = input.Type;
        // A null Provider leaves the stored value alone, while a value that cleans down to nothing
        // clears it.
        if (input.Provider != null) account.Provider = CleanProvider(input.Provider);
        // A recharge balance always counts as an agent account, whatever IsAgent says; for other
        // types a null IsAgent leaves the flag unchanged.
        if (input.Type == FinancialAccountType.Recharge) account.IsAgent = true;
        else if (input.IsAgent is { } agent) account.IsAgent = agent;
        account.AccountNumber = Clean(input.AccountNumber);
        account.IsDefault = input.IsDefault;
        account.IsActive = input.IsActive;

        // The ledger account keeps the same name as the money account, so reports read the same on
        // both sides.
        var ledger = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == account.LedgerAccountId, ct);
        if (ledger != null) ledger.Name = name;

        await _db.SaveChangesAsync(ct);
        return Result.Success(new FinancialAccountDto(account.Id, account.Name, account.Type, account.AccountNumber,
            account.CurrentBalance, account.IsDefault, account.IsActive, account.BranchId, account.Provider, account.IsAgent));
    }

    public async Task<Result> DeleteAccountAsync(Guid id, CancellationToken ct)
    {
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account == null) return Result.Failure(Error.NotFound("Account not found."));
        if (account.IsDefault)
            return Result.Failure(Error.Validation("The default account can't be removed — set another as default first."));
        // A tolerance of half a cent treats rounding leftovers as zero, so 0.004 passes and 0.006
        // or -0.006 blocks removal.
        if (Math.Abs(account.CurrentBalance) > 0.005m)
            return Result.Failure(Error.Validation("This account still holds a balance — move it to zero before removing."));
        if (account.DeferredCommission > 0)
            return Result.Failure(Error.Validation(DeferredRefusal(account)));

        // Removal only switches the account off; its history stays.
        account.IsActive = false;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string DeferredRefusal(FinancialAccount a) =>
        $"{a.Name}-এ DSR থেকে পাওয়া ৳{a.DeferredCommission:0.##} কমিশন এখনো আয় হয়নি, তাই এটি বন্ধ করা যাবে না। আগে এই লোড বিক্রি করুন। · {a.Name} still has {a.DeferredCommission:0.##} of DSR commission to earn, so it can't be switched off. Sell or move that load first.";

    private static string? CleanProvider(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trim and lower-case happen before filtering, so " M-Pay!" becomes "m-pay"; the result is
        // cut to ChequeNoMax characters.
        var kept = new string(s.Trim().ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-').ToArray());
        if (kept.Length == 0) return null;
        return kept.Length <= ChequeNoMax ? kept : kept.Substring(0, ChequeNoMax);
    }

    private static Error? TypeRefusal(SaveFinancialAccount input)
    {
        if (!Enum.IsDefined(input.Type)) return Error.Validation("Unknown account type.");
        if (input.Type == FinancialAccountType.Recharge && input.IsDefault)
            return Error.Validation("A recharge balance can't be the default account.");
        return null;
    }

    private async Task<string?> NameAsync(Guid? userId, CancellationToken ct)
    {
        // An empty Guid is treated like a missing user, so no lookup is made for it.
        if (userId is not { } id || id == Guid.Empty) return null;
        var names = await _users.GetDisplayNamesAsync([id], ct);
        return names.GetValueOrDefault(id);
    }

    // The number of the sale or purchase a payment came from, whichever holds the id.
    private async Task<string?> OriginNumberAsync(Guid documentId, CancellationToken ct)
    {
        // The sales invoice is checked first, so if both tables held the id, the sale's number
        // would win.
        var number = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == documentId).Select(i => i.Number).FirstOrDefaultAsync(ct);
        if (number == null)
            number = await _db.Purchases.AsNoTracking()
                .Where(b => b.Id == documentId).Select(b => b.Number).FirstOrDefaultAsync(ct);
        return number;
    }

    /// <summary>
    /// The create runs in its own transaction and is tried up to 3 times when it loses a race with
    /// a concurrent write.
    /// </summary>
    public Task<Result<PaymentDto>> CreateAsync(CreatePayment input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync<Result<PaymentDto>>(_db,
            token => CreateCoreAsync(input, token), ct, 3);
}
