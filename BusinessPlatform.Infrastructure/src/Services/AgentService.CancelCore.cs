/*
 * Cancels a recorded agent transaction by undoing its effect on the float account, the cash
 * account and any linked party balance, then reversing its journal voucher and marking it
 * cancelled. CancelCoreAsync checks the plan feature first. It locks the transaction header before
 * the party and float locks. It refuses the cancel when the entry is outside its change window or
 * its deferred commission has since been sold. It then picks a reversal branch by transaction
 * kind, gets a journal date from BooksLock, and saves everything in one SaveChangesAsync call.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    /// <summary>
    /// Built-in commission rule for each transaction kind, all in PerThousand mode; SendMoney and
    /// BillPay carry a zero rate.
    /// </summary>
    private static readonly AgentCommissionRule[] DefaultRules =
    [
        new(AgentTxnKind.CashIn, CommissionMode.PerThousand, 2.50m),
        new(AgentTxnKind.CashOut, CommissionMode.PerThousand, 4.10m),
        new(AgentTxnKind.SendMoney, CommissionMode.PerThousand, 0m),
        new(AgentTxnKind.BillPay, CommissionMode.PerThousand, 0m),
        new(AgentTxnKind.FloatIn, CommissionMode.PerThousand, 2.75m),
    ];

    // `floatAccountId` — `null` ⇒ any float; with a value, only that float.
    private sealed record RuleRow(int kind, int mode, decimal value, Guid? floatAccountId = null);

    private async Task<Result> CancelCoreAsync(Guid id, CancellationToken ct)
    {
        // Checked before any lock is taken, so a user without the feature never waits on or holds
        // row locks.
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "agent_services", ct))
            return Result.Failure(Error.Forbidden("এজেন্ট সেবা আপনার প্ল্যানে নেই। · Agent banking is not part of your plan."));

        // Transaction-wide row lock on the header FIRST...

        await UnitOfWork.LockDocumentAsync(_db, "agent-txn", id, ct);
        // Read only after the lock, so a second concurrent cancel sees CancelledAtUtc already set
        // and stops at the conflict below.
        var txn = await _db.AgentTransactions.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (txn is null) return Result.Failure(Error.NotFound("এন্ট্রি পাওয়া যায়নি। · Entry not found."));
        if (txn.CancelledAtUtc is not null)
            return Result.Failure(Error.Conflict("এই এন্ট্রি আগেই বাতিল হয়েছে। · This entry is already cancelled."));

        {
            // A non-null error means the entry may no longer be cancelled; it is returned
            // unchanged.
            var window = await ChangeWindow.CheckAsync(_db, txn.Date,
                txn.CreatedAtUtc, "transaction " + txn.Number, "cancelled", ct);
            if (window is { } desktopRefusal) return Result.Failure(desktopRefusal);
        }

        // ...THEN every touched balance.
        if (txn.PartyId is Guid txnPartyId)
            await UnitOfWork.LockDocumentAsync(_db, "party", txnPartyId, ct);
        // The cash account gets no document lock here; lost updates on it surface as
        // DbUpdateConcurrencyException at save.
        await UnitOfWork.LockDocumentAsync(_db, "agent-float", txn.FloatAccountId, ct);
        var moneyAccounts = await _db.FinancialAccounts
            .Where(a => a.Id == txn.CashAccountId || a.Id == txn.FloatAccountId)
            .ToListAsync(ct);
        var floatAcct = moneyAccounts.FirstOrDefault(a => a.Id == txn.FloatAccountId);
        var cash = moneyAccounts.FirstOrDefault(a => a.Id == txn.CashAccountId);
        if (cash is null || floatAcct is null)
            return Result.Failure(Error.Validation("এই এন্ট্রির একটি অ্যাকাউন্ট আর নেই। · An account used by this entry no longer exists."));

        // Cross-branch booking lock: the cash leg must be postable here.
        var localCash = await _branch.PostThroughAccountAsync(cash.Id, ct);
        if (localCash.IsFailure) return Result.Failure(localCash.Error!);

        var hadDeferred = txn.DeferredCommission > 0m;
        // The 0.005 tolerance absorbs rounding. With Amount 1000, a float balance of 999.996
        // passes and 999.99 is refused, because the shortfall means part of this balance was
        // already sold on.
        if (hadDeferred && (floatAcct.CurrentBalance < txn.Amount - 0.005m || floatAcct.DeferredCommission < txn.DeferredCommission - 0.005m)
            || hadDeferred && await LoadSoldSinceAsync(txn, ct))
            return Result.Failure(Error.Validation("এই ব্যালেন্স থেকে পরে বিক্রি হয়েছে। আগে পরের বিক্রিগুলো বাতিল করুন। · Some of this balance has been sold since. Cancel the later sales from " + floatAcct.Name + " first."));

        floatAcct.DeferredCommission -= txn.DeferredCommission;
        // This is the part of the fee not collected in cash. With Fee 15 and CashFee 10 it is 5.
        var principalCash = txn.Fee - txn.CashFee;
        if (txn.Kind == AgentTxnKind.Commission)
        {
            floatAcct.CurrentBalance -= txn.Amount;
        }
        else if (IsDsrFloat(txn.Kind))
        {
            // FloatIn cancellation takes the amount back out of float and returns the settled
            // cash. The other DSR kind does the opposite.
            var settled = SettledOf(txn);
            var isIn = txn.Kind == AgentTxnKind.FloatIn;
            floatAcct.CurrentBalance += isIn ? -txn.Amount : txn.Amount;
            cash.CurrentBalance += isIn ? settled : -settled;
            if (txn.DsrDue > 0.005m && txn.PartyId is Guid dsrId)
            {
                // This may be the same party already locked above.
                await UnitOfWork.LockDocumentAsync(_db, "party", dsrId, ct);
                var dsr = await _db.Parties.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(p => p.Id == dsrId && p.BusinessId == txn.BusinessId, ct);
                if (dsr is null)
                    return Result.Failure(Error.Validation("এই এন্ট্রির DSR আর নেই। · The DSR on this entry no longer exists."));
                var mirrorBase = dsr.Balance;
                // The balance before the change is passed as mirrorBase so the credit-release
                // helper can compare the old and new position.
                if (isIn) { dsr.Balance += txn.DsrDue; await PartyCreditRelease.CustomerAsync(_db, dsr.Id, mirrorBase, txn.DsrDue, ct); }
                else { dsr.Balance -= txn.DsrDue; await PartyCreditRelease.SupplierAsync(_db, dsr.Id, mirrorBase, txn.DsrDue, ct); }
            }
        }
        else if (IsSend(txn.Kind))
        {
            // With Amount 1000, CashFee 10, Due 200 and CustomerDiscount 5, cash drops by 805,
            // which is the cash actually received.
            cash.CurrentBalance -= txn.Amount + txn.CashFee - txn.Due - txn.CustomerDiscount.GetValueOrDefault();
            // This raises float by Amount minus principalCash. With Amount 1000 and principalCash
            // 5, float rises by 995.
            floatAcct.CurrentBalance -= principalCash - txn.Amount;
            if (txn.Due > 0.005m && txn.PartyId is Guid partyId)
            {
                await UnitOfWork.LockDocumentAsync(_db, "party", partyId, ct);
                var customer = await _db.Parties.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(p => p.Id == partyId && p.BusinessId == txn.BusinessId, ct);
                if (customer is null)
                    return Result.Failure(Error.Validation("এই এন্ট্রির কাস্টমার আর নেই। · The customer on this entry no longer exists."));
                var mirrorBase = customer.Balance;
                customer.Balance -= txn.Due;
                await PartyCreditRelease.SupplierAsync(_db, customer.Id, mirrorBase, txn.Due, ct);
            }
        }
        else
        {
            // Remaining kinds reverse the same way: float loses the amount plus the non-cash fee,
            // and cash regains the amount less the cash fee.
            floatAcct.CurrentBalance -= txn.Amount + principalCash;
            cash.CurrentBalance += txn.Amount - txn.CashFee;
        }

        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        DateOnly accDate;
        if (txn.Kind == AgentTxnKind.Commission)
            accDate = await BooksLock.CancelDateAsync(_db, txn.BusinessId, txn.FloatAccountId, txn.Date, txn.CreatedAtUtc, today, ct);
        else if (IsDsrFloat(txn.Kind))
        {
            var forFloat = await BooksLock.CancelDateAsync(_db, txn.BusinessId, txn.FloatAccountId, txn.Date, txn.CreatedAtUtc, today, ct);
            var forLeg = txn.CashAccountId == txn.FloatAccountId ? forFloat
                : await BooksLock.CancelDateAsync(_db, txn.BusinessId, txn.CashAccountId, txn.Date, txn.CreatedAtUtc, today, ct);
            // When the float and cash legs get different permitted dates, the later one is used so
            // neither account's lock is breached.
            accDate = forFloat > forLeg ? forFloat : forLeg;
        }
        else
            accDate = await BooksLock.ReversalDateAsync(_db, txn.BusinessId, txn.Date, today, ct);

        var rev = await _journal.ReverseBySourceIdAsync(
            txn.Id, VoucherPrefix,
            accDate, "Cancelled " + txn.Number, ct);
        // On failure, nothing has been saved, so the balance changes above are discarded with the
        // context.
        if (rev.IsFailure) return rev;

        // Set after the reversal succeeds, so a failed reversal leaves the entry open for another
        // try.
        txn.CancelledAtUtc = DateTimeOffset.UtcNow;

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Reported as a conflict so the caller can simply retry the whole cancel.
            return Result.Failure(Error.Conflict(
                "সেভ করার সময় অ্যাকাউন্টের ব্যালেন্স বদলে গেছে। আবার চেষ্টা করুন। · An account balance changed while saving. Please try again."));
        }

        return Result.Success();
    }
}
