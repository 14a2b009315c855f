/*
 * Records one agent-banking balance move with a DSR: it checks the plan, input and accounts, then
 * adjusts wallet, cash and supplier balances in memory, builds a balanced journal, and saves
 * everything with a single SaveChangesAsync. Control runs through the checks first, then the row,
 * then a balance-and-journal branch chosen by direction, then branch posting, journal posting and
 * save. The tracked _db context is the shared state, and nothing reaches the database until the
 * final save. The party and wallet are locked before they are read, so their balances are read
 * under the lock.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    /// <summary>
    /// Records one stock move with a DSR: either balance received from them (FloatIn) or
    /// balance given to them. Every check runs before any entity is changed, so a validation error
    /// leaves the context untouched.
    /// </summary>
    private async Task<Result<AgentTxnDto>> CreateFloatCoreAsync(CreateDsrFloatTxn input, CancellationToken ct)
    {
        // Agent banking is a paid module — refused before any work is done.
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "agent_services", ct))
            return Error.Forbidden("এজেন্ট সেবা আপনার প্ল্যানে নেই। · Agent banking is not part of your plan.");

        // Any kind that IsDsrFloat rejects is refused here, before the replay lookup runs.
        if (!IsDsrFloat(input.Kind))
            return Error.Validation("DSR এন্ট্রি হয় ব্যালেন্স নেওয়া, নয় ব্যালেন্স দেওয়া। · A DSR entry is either balance taken from the DSR or balance given to the DSR.");

        // Replay: a timed-out save that is retried comes back with the stored row.
        if (input.ClientRef is { } clientRef)
        {
            // A retried request with a known ClientRef gets the stored row back, and none of the
            // checks below run again.
            if (await ReplayAsync(clientRef, ct) is { } existing) return Result.Success(existing);
        }

        // Only FloatIn counts as balance taken from the DSR; every other kind that passes
        // IsDsrFloat is handled as balance given.
        var fromDsr = input.Kind == AgentTxnKind.FloatIn;
        // From here on, all three amounts are compared and posted in poisha.
        var amount = Money.ToPoisha(input.Amount);
        var settled = Money.ToPoisha(input.Settled);
        var due = Money.ToPoisha(input.Due);

        if (amount <= 0)
            return Error.Validation("ব্যালেন্সের পরিমাণ শূন্যের বেশি হতে হবে। · The balance must be greater than zero.");
        // Zero is allowed for both settled and due, so a move can be all cash, all due, or
        // neither.
        if (settled < 0 || due < 0)
            return Error.Validation("টাকা বা বাকি ঋণাত্মক হতে পারে না। · Cash and due cannot be below zero.");

        // Whatever is neither settled in cash nor left due is the DSR's charge.
        var charge = amount - settled - due;
        // For example, 1000 received with 950 paid and 30 due leaves a charge of 20, while 1000
        // with 1000 paid and 10 due gives -10 and is refused.
        if (charge < 0)
            return Error.Validation(fromDsr
                ? "দেওয়া টাকা আর বাকি মিলে পাওয়া ব্যালেন্সের বেশি হতে পারে না। · Cash paid plus due cannot be more than the balance received."
                : "পাওয়া টাকা আর বাকি মিলে দেওয়া ব্যালেন্সের বেশি হতে পারে না। · Cash received plus due cannot be more than the balance given.");

        var date = input.Date;
        var (branchToday, _) = await BusinessClock.TodayAsync(_db, ct);
        // The limit is the branch's own today from BusinessClock, so a past date is accepted and a
        // later one is not.
        if (date > branchToday) return Error.Validation("ভবিষ্যতের তারিখে এন্ট্রি করা যায় না। · An entry cannot have a future date.");

        // A due is booked on payables against the party, so it cannot exist without one.
        if (due > 0 && input.PartyId is null)
            return Error.Validation("বাকি থাকলে DSR-কে বেছে নিন। · Pick the DSR when something is left due.");

        Party? supplier = null;
        if (input.PartyId is { } partyId)
        {
            // The party is locked before it is read, so its Balance, which is changed later, is
            // read under that lock.
            await _db.LockDocumentAsync("party", partyId, ct);
            supplier = await _db.Parties.FirstOrDefaultAsync(p => p.Id == partyId, ct);
            if (supplier is null) return Error.Validation("DSR-কে পাওয়া যায়নি। · DSR not found.");
            // Walk-in and customer parties are refused, and every other kind passes as a supplier.
            if (supplier.IsSystemWalkIn || supplier.Kind == PartyKind.Customer)
                return Error.Validation($"{supplier.Name} সাপ্লায়ার নয়। DSR-কে সাপ্লায়ার হিসেবে রাখুন। · {supplier.Name} is not a supplier. Pick the DSR (a supplier).");
            if (!supplier.IsActive)
                return Error.Validation($"{supplier.Name} বন্ধ করা আছে। অন্য সাপ্লায়ার বেছে নিন। · {supplier.Name} is switched off. Pick another supplier.");
        }

        // Only the float account is locked here; a separate cash account is loaded without a lock.
        await _db.LockDocumentAsync("agent-float", input.FloatAccountId, ct);
        var floatAccount = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == input.FloatAccountId, ct);
        if (floatAccount is null)
            return Error.Validation("ওয়ালেট বা সিম পাওয়া যায়নি। · The wallet or SIM was not found.");

        // The balance moves through a wallet or SIM; cash moved with the DSR needs a cash or bank account.
        FinancialAccount cashAccount;
        switch (floatAccount.Type)
        {
            case FinancialAccountType.MobileWallet:
            case FinancialAccountType.MobileRecharge:
                // When nothing is settled, the wallet stands in as the cash account, so the later
                // active, ledger and branch checks all look at the wallet itself.
                cashAccount = floatAccount;
                if (settled > 0)
                {
                    // A cash account is required only when cash actually moves; a missing or empty
                    // id is treated the same way.
                    if (input.CashAccountId is not { } cashId || cashId == Guid.Empty)
                        return Error.Validation("টাকা কোন ক্যাশ বা ব্যাংক অ্যাকাউন্ট থেকে / অ্যাকাউন্টে, বেছে নিন। · Pick the cash or bank account the money moved through.");
                    var found = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == cashId, ct);
                    if (found is null)
                        return Error.Validation("ক্যাশ বা ব্যাংক অ্যাকাউন্ট পাওয়া যায়নি। · The cash or bank account was not found.");
                    if (found.Type != FinancialAccountType.Cash && found.Type != FinancialAccountType.Bank)
                        return Error.Validation("DSR-এর সাথে টাকা শুধু ক্যাশ বা ব্যাংক অ্যাকাউন্টে। · Pay or take the DSR's money through a cash drawer or bank account.");
                    cashAccount = found;
                }
                break;
            default:
                // Any float account that is not a mobile wallet or recharge account is refused.
                return Error.Validation("যে ওয়ালেট বা সিমে DSR-এর ব্যালেন্স আসবে বা যাবে সেটি বেছে নিন। · Pick the wallet or SIM the DSR balance goes through.");
        }

        if (!floatAccount.IsActive || !cashAccount.IsActive)
            return Error.Validation("একটি অ্যাকাউন্ট বন্ধ করা আছে। অন্যটি বেছে নিন। · One of these accounts is switched off. Pick another.");
        // Both ledger ids go straight onto journal lines, so an empty one is refused before
        // anything is posted.
        if (cashAccount.LedgerAccountId == Guid.Empty || floatAccount.LedgerAccountId == Guid.Empty)
            return Error.Validation("এই অ্যাকাউন্ট হিসাবের খাতার সাথে যুক্ত নেই। অ্যাকাউন্ট পেজে এটি আবার সেভ করে চেষ্টা করুন। · This account is not linked to your books. Save it again on the Accounts page and retry.");

        // A wallet that earns its commission per transaction cannot take a charge from the DSR.
        if (fromDsr && charge > 0 && await CommissionPointAsync(floatAccount, ct) == AgentCommissionPoint.PerTransaction)
            return Error.Validation($"এই ওয়ালেটে কমিশন লেনদেনে আসে, DSR থেকে নয়। পাওয়া ব্যালেন্স = দেওয়া টাকা + বাকি হতে হবে। · {floatAccount.Name} earns its commission on each transaction, not from the DSR: the balance received must equal the cash paid plus the due.");

        // Giving balance may not take the wallet below zero.
        if (!fromDsr && floatAccount.CurrentBalance < amount)
            return Error.Validation($"{floatAccount.Name}-এ এত ব্যালেন্স নেই। · Not enough balance in {floatAccount.Name} to give the DSR {amount:#,##0.##}.");

        // The pay-out leaves the cash account; only a cash drawer is checked for enough money.
        if (fromDsr && cashAccount.Type == FinancialAccountType.Cash && cashAccount.CurrentBalance < settled)
            return Error.Validation($"{cashAccount.Name}-এ যথেষ্ট টাকা নেই। · Not enough cash in {cashAccount.Name} to pay {settled:#,##0.##}.");

        // When the user has confirmed a repeated reference, the duplicate lookup is skipped
        // altogether.
        if (!input.ConfirmDuplicateReference)
        {
            var duplicate = await DuplicateReferenceAsync(floatAccount, input.Reference, date, ct);
            // DuplicateReferenceAsync returns an error when a clash is found and null otherwise.
            if (duplicate is { } duplicateError) return duplicateError;
        }

        // The DSR's split is kept on the row: the due, and either the deferred commission or the
        // charge, depending on the direction.
        var entity = new AgentTransaction
        {
            Number = await _numbering.NextAsync("AGT", date, ct),
            Kind = input.Kind,
            Date = date,
            FloatAccountId = floatAccount.Id,
            CashAccountId = cashAccount.Id,
            Amount = amount,
            Fee = 0,
            CashFee = 0,
            // Balance taken from the DSR defers the charge as commission; balance given leaves it as the DSR's charge.
            DeferredCommission = fromDsr ? charge : 0,
            DsrDue = due,
            DsrCharge = fromDsr ? 0 : charge,
            PartyId = supplier?.Id,
            Reference = input.Reference?.Trim(),
            Note = input.Note,
            ClientRef = input.ClientRef
        };
        _db.AgentTransactions.Add(entity);

        // Using a wallet for a DSR move marks it as an agent account.
        floatAccount.IsAgent = true;

        // THE JOURNAL.
        var lines = new List<JournalLineInput>();

        // The payables control account is looked up only when there is a due; the null-forgiving
        // uses below depend on that same due > 0 test.
        var payableControl = due > 0
            ? await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct)
            : (Guid?)null;

        // The debit to the wallet equals the credits to cash, payables and deferred commission,
        // because charge = amount - settled - due, for example 1000 = 950 + 30 + 20.
        if (fromDsr)
        {
            floatAccount.CurrentBalance += amount;
            cashAccount.CurrentBalance  -= settled;

            lines.Add(new JournalLineInput(floatAccount.LedgerAccountId, amount, 0, null, "Agent: balance from DSR"));
            if (settled > 0)
                lines.Add(new JournalLineInput(cashAccount.LedgerAccountId, 0, settled, null, "Agent: paid to DSR"));
            if (due > 0)
                lines.Add(new JournalLineInput(payableControl!.Value, 0, due, supplier!.Id, "Agent: owed to DSR"));

            if (charge > 0)
            {
                // The charge is held back as deferred commission until the balance moves on.
                lines.Add(new JournalLineInput(await DeferredAccountAsync(ct), 0, charge, null, "Agent: DSR commission deferred"));
                // The wallet's running deferred total grows by the same charge that is credited to
                // the deferred account.
                floatAccount.DeferredCommission += charge;
                await StageAtPurchasePointAsync(floatAccount.Id, ct);
            }

            if (due > 0)
            {
                var supplierBalance = supplier!.Balance;
                // Owing the DSR lowers the supplier's Balance, and the old balance and the due are
                // passed on to PartyCreditRelease.
                supplier.Balance -= due;
                await PartyCreditRelease.SupplierAsync(_db, supplier.Id, supplierBalance, due, ct);
            }
        }
        else
        {
            // The balance before the move is kept so that ReleaseFor sees both the starting and
            // the ending wallet balance.
            var balanceBefore = floatAccount.CurrentBalance;
            floatAccount.CurrentBalance -= amount;
            cashAccount.CurrentBalance  += settled;

            // Deferred commission falls due as the balance leaves the wallet.
            var release = ReleaseFor(floatAccount.DeferredCommission, amount, balanceBefore, floatAccount.CurrentBalance);
            // Any released amount leaves deferred commission and becomes commission income. The
            // row stores it as a negative DeferredCommission to show that it was taken out.
            if (release > 0)
            {
                floatAccount.DeferredCommission -= release;
                entity.DeferredCommission = -release;
                // The income account is resolved by the control type, with code 4930 and its name
                // passed along.
                var revenueControl = await _journal.EnsureControlAccountAsync(ControlAccountType.AgentCommissionIncome, "4930", "Agent Commission Income", AccountType.Income, NormalBalance.Credit, ct);
                lines.Add(new JournalLineInput(await DeferredAccountAsync(ct), release, 0, null, "Agent: DSR commission earned"));
                lines.Add(new JournalLineInput(revenueControl, 0, release, null, "Agent commission"));
            }

            // The debits to cash, payables and charges add up to the wallet credit below: for
            // example, 1000 given with 950 received and 30 due puts 20 on charges. The release
            // pair balances on its own.
            if (settled > 0)
                lines.Add(new JournalLineInput(cashAccount.LedgerAccountId, settled, 0, null, "Agent: received from DSR"));
            if (due > 0)
                lines.Add(new JournalLineInput(payableControl!.Value, due, 0, supplier!.Id, "Agent: balance given to DSR on account"));
            if (charge > 0)
            {
                // What they left us is a charge of ours on their account.
                var charges = await _journal.EnsureAccountByCodeAsync("6700", "Bank Charges", AccountType.Expense, NormalBalance.Debit, ControlAccountType.None, ct);
                lines.Add(new JournalLineInput(charges, charge, 0, null, "Agent: DSR charge"));
            }
            lines.Add(new JournalLineInput(floatAccount.LedgerAccountId, 0, amount, null, "Agent: balance to DSR"));

            if (due > 0)
            {
                var supplierBalance = supplier!.Balance;
                // Balance given on account raises the supplier's Balance, and here the
                // customer-side credit release is called.
                supplier.Balance += due;
                await PartyCreditRelease.CustomerAsync(_db, supplier.Id, supplierBalance, due, ct);
            }
        }

        // The branch check uses the cash account, which is the wallet when nothing was settled. A
        // failure returns before any journal is posted.
        var postResult = await _branch.PostThroughAccountAsync(cashAccount.Id, ct);
        if (postResult.IsFailure) return postResult.Error!;

        // The journal is tied to the row by entity.Id and dated with the entry's date, and its
        // text joins VoucherPrefix, the kind and the row number.
        var posted = await _journal.PostAsync(date, JournalSource.Auto, null, entity.Id, $"{VoucherPrefix}{input.Kind} {entity.Number}", lines, ct);
        if (posted.IsFailure) return posted.Error!;

        try
        {
            // This single save writes the new row, the account and supplier balances, and the
            // journal together.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency clash on a row being saved is returned as a conflict the user can
            // retry.
            return Error.Conflict("সেভ করার সময় অ্যাকাউন্টের ব্যালেন্স বদলে গেছে। আবার চেষ্টা করুন। · An account balance changed while saving. Please try again.");
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            // SqlState 23505 is PostgreSQL's unique-violation code, which means another entry took
            // the same unique value first.
            return Error.Conflict("একই সময়ে আরেকটি এন্ট্রি সেভ হয়েছে। আবার চেষ্টা করুন। · Another entry was saved at the same moment. Please try again.");
        }

        // The DTO takes the account and DSR names from the entities loaded above; the supplier
        // name is null when no party was picked.
        return Result.Success(ToDto(entity, floatAccount.Name, cashAccount.Name, floatAccount.Provider, supplier?.Name));
    }
}
