/*
 * Records provider commissions on wallet or bank accounts and supplies helpers for the agent
 * ledger: replaying a request already seen, refusing credit sales over a party's limit, and
 * detecting float spent after a top-up. Every method works through the shared `_db` context.
 * Per-key locks from `UnitOfWork.LockDocumentAsync` are taken before reads that later writes
 * depend on. The two public entry points wrap their core methods in
 * `UnitOfWork.InTransactionAsync`.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    /// <summary>
    /// Hands the work to `CreateFloatCoreAsync` through `UnitOfWork.InTransactionAsync`, passing on
    /// the token that call provides.
    /// </summary>
    public Task<Result<AgentTxnDto>> CreateFloatAsync(CreateDsrFloatTxn input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CreateFloatCoreAsync(input, token), ct);

    /// <summary>
    /// Records a commission earned on a mobile wallet or bank account: the account
    /// is credited and the amount is booked against commission income.
    /// </summary>
    public async Task<Result<(Guid, string)>> StageCommissionAsync(
        Guid floatAccountId, decimal amount, DateOnly date, string? note, CancellationToken ct)
    {
        // The plan check runs before any lock is taken or any row is read.
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "agent_services", ct))
        {
            return Error.Forbidden("এজেন্ট সেবা আপনার প্ল্যানে নেই। · Agent banking is not included in your current plan.");
        }

        // The zero check below runs on the value returned by `Money.ToPoisha`, not on the amount
        // as given.
        amount = Money.ToPoisha(amount);
        if (amount <= 0)
        {
            return Error.Validation("কমিশন শূন্যের বেশি হতে হবে। · The commission must be more than zero.");
        }

        // The lock is keyed on this float account and taken before the account is read, so the
        // read and the balance increment below happen while it is held.
        await UnitOfWork.LockDocumentAsync(_db, "agent-float", floatAccountId, ct);

        var floatAcct = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == floatAccountId, ct);
        if (floatAcct is null)
        {
            return Error.NotFound("অ্যাকাউন্ট পাওয়া যায়নি। · Account not found.");
        }

        // Only mobile wallets and bank accounts pass. They must be active and linked to a ledger
        // account, because that ledger account is the debit side of the journal entry below.
        switch (floatAcct.Type)
        {
            case FinancialAccountType.MobileWallet or FinancialAccountType.Bank:
                if (!floatAcct.IsActive)
                {
                    return Error.Validation("এই অ্যাকাউন্ট বন্ধ করা আছে। · This account is switched off.");
                }
                if (floatAcct.LedgerAccountId == Guid.Empty)
                {
                    return Error.Validation("এই অ্যাকাউন্ট হিসাবের খাতার সাথে যুক্ত নেই। অ্যাকাউন্ট পেজে এটি আবার সেভ করে চেষ্টা করুন। · This account is not linked to your books. Save it again on the Accounts page and retry.");
                }
                break;
            default:
                return Error.Validation(
                    "কমিশন শুধু মোবাইল ওয়ালেট বা রিচার্জ সিমে আসে। · A provider commission only lands in a mobile wallet or a recharge SIM.");
        }

        // The same account is both float and cash account. `Fee` equals the full amount and
        // `CashFee` is zero.
        var txn = new AgentTransaction
        {
            Number = await _numbering.NextAsync("AGT", date, ct),
            Kind = AgentTxnKind.Commission,
            Date = date,
            FloatAccountId = floatAccountId,
            CashAccountId = floatAccountId,
            Amount = amount,
            Fee = amount,
            CashFee = 0,
            Note = note,
        };
        _db.AgentTransactions.Add(txn);

        // Raises the stored balance directly, e.g. 500 plus a 25 commission leaves 525.
        floatAcct.IsAgent = true;
        floatAcct.CurrentBalance += amount;

        // Creates or finds the commission income control account, code 4930, as credit-normal
        // income.
        var income = await _journal.EnsureControlAccountAsync(
            ControlAccountType.AgentCommissionIncome, "4930", "Agent Commission Income",
            AccountType.Income, NormalBalance.Credit, ct);

        var postingDate = date;
        // Only failure matters here: its error is returned before any journal entry is posted, and
        // a success value is not used.
        var earned = await _branch.PostThroughAccountAsync(floatAccountId, ct);
        if (earned.IsFailure) return earned.Error;

        // A balanced two-line entry: the float's ledger account is debited and commission income
        // is credited by the same amount. The entry references the transaction id and is described
        // by prefix, kind and number.
        var jr = await _journal.PostAsync(postingDate, JournalSource.Manual, null, txn.Id,
            $"{VoucherPrefix}{txn.Kind} {txn.Number}",
            [
                new JournalLineInput(floatAcct.LedgerAccountId, amount, 0, Memo: "Agent: commission received"),
                new JournalLineInput(income, 0, amount, Memo: "Agent commission"),
            ], ct);
        if (jr.IsFailure)
        {
            return jr.Error;
        }

        // Hands back the new transaction's id and its "AGT" number.
        return Result.Success<(Guid, string)>((txn.Id, txn.Number));
    }

    /// <summary>
    /// The receipt for a client-ref that's already been spent, or null when this
    /// ledger's never heard of it.
    /// </summary>
    private async Task<AgentTxnDto?> ReplayAsync(Guid clientRef, CancellationToken ct)
    {
        // Locking the client ref before the lookup makes a second request with the same ref wait,
        // so two requests can't both miss and both proceed.
        await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);

        var done = await _db.AgentTransactions.AsNoTracking()
            .FirstOrDefaultAsync(t => t.ClientRef == clientRef, ct);
        if (done is null)
        {
            return null;
        }

        // One query covers both accounts. When float and cash are the same id, both lookups hit
        // the one entry. Missing accounts give an empty name and a null provider.
        var names = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == done.FloatAccountId || a.Id == done.CashAccountId)
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.Provider }, ct);

        // A party name is looked up only when the transaction has a party.
        var party = done.PartyId is { } pid
            ? (await PartyNamesAsync([pid], ct)).GetValueOrDefault(pid)
            : null;

        return ToDto(done,
            names.GetValueOrDefault(done.FloatAccountId)?.Name ?? "",
            names.GetValueOrDefault(done.CashAccountId)?.Name ?? "",
            names.GetValueOrDefault(done.FloatAccountId)?.Provider,
            party);
    }

    /// <summary>
    /// Refuses a sale on credit that would take the customer past their credit
    /// limit, when the business enforces the limit strictly. The owner and staff
    /// with the credit-override permission pass.
    /// </summary>
    private async Task<Error?> CreditLimitRefusalAsync(Party party, decimal due, CancellationToken ct)
    {
        // A missing limit, or one at or below 0.005, means nothing is enforced.
        if (party.CreditLimit is not { } limit || limit <= 0.005m)
        {
            return null;
        }

        // Example: balance 900 plus 150 due gives 1050, above 1000.005 for a limit of 1000, so
        // checks continue. With 100 due the result is 1000, within tolerance, and the sale passes.
        var after = party.Balance + due;
        if (after <= limit + 0.005m)
        {
            return null;
        }

        var settings = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == "party.creditLimit" || s.Key == "party.creditLimitPolicy")
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Only a parsable "false" switches limits off. A missing or unreadable setting leaves them
        // on.
        if (settings.TryGetValue("party.creditLimit", out var enabledRaw)
            && bool.TryParse(enabledRaw, out var enabled) && !enabled)
        {
            return null;
        }

        // The policy defaults to 1 when missing or unparsable, and only policy 2 refuses.
        var policy = settings.TryGetValue("party.creditLimitPolicy", out var policyRaw)
            && int.TryParse(policyRaw, out var parsed) ? parsed : 1;
        if (policy != 2)
        {
            return null;
        }

        var ownerId = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);

        // The business owner, or anyone holding `Sales.CreditOverride`, passes even over the
        // limit.
        if (_currentUser.UserId == ownerId || await _permissions.HasAsync("Sales.CreditOverride", ct))
        {
            return null;
        }

        return Error.Forbidden(
            $"{party.Name}-এর বাকি হবে ৳{after:#,##0.##}, যা সীমা ৳{limit:#,##0.##} ছাড়িয়ে যায়। এখন টাকা নিন, অথবা মালিককে বলুন। · " +
            $"{party.Name} would owe {after:#,##0.##}, above the limit of {limit:#,##0.##}. Take the money now or ask the owner.");
    }

    /// <summary>
    /// Whether anything has been sold out of the float since this top-up was
    /// recorded — a live agent transaction or an outgoing payment on the account.
    /// </summary>
    private async Task<bool> LoadSoldSinceAsync(AgentTransaction floatIn, CancellationToken ct)
    {
        // Only rows created strictly after the top-up count.
        var after = floatIn.CreatedAtUtc;
        var floatId = floatIn.FloatAccountId;

        // Counts non-cancelled cash-in, send-money, recharge or bill-pay transactions on the same
        // float, excluding the top-up itself.
        if (await _db.AgentTransactions.AnyAsync(t => t.FloatAccountId == floatId
                && t.Id != floatIn.Id
                && t.CancelledAtUtc == null
                && t.CreatedAtUtc > after
                && (t.Kind == AgentTxnKind.CashIn
                    || t.Kind == AgentTxnKind.SendMoney
                    || t.Kind == AgentTxnKind.Recharge
                    || t.Kind == AgentTxnKind.BillPay), ct))
        {
            return true;
        }

        // Failing that, any non-voided outgoing payment from the float account counts.
        return await _db.Payments.AnyAsync(p => p.FinancialAccountId == floatId
            && p.Direction == PaymentDirection.Out
            && p.Status != DocumentStatus.Voided
            && p.CreatedAtUtc > after, ct);
    }

    /// <summary>
    /// Same pattern as `CreateFloatAsync`: `CancelCoreAsync` runs inside
    /// `UnitOfWork.InTransactionAsync`.
    /// </summary>
    public Task<Result> CancelAsync(Guid id, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, token), ct);
}
