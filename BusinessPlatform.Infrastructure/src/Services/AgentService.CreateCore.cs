using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Books the money an agent's shop moves through its wallets and SIMs.
/// A balance that cannot cover the send is refused before anything is written.
/// </summary>
public sealed partial class AgentService : IAgentService
{
    private async Task<Result<AgentTxnDto>> CreateCoreAsync(
        CreateAgentTxn input, CancellationToken ct, string? number)
    {
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "agent_services", ct))
            return Error.Forbidden(
                "এজেন্ট সেবা আপনার প্ল্যানে নেই। · Agent banking is not part of your plan.");

        if (!Enum.IsDefined(input.Kind))
            return Error.Validation(
                "সার্ভিসের ধরন চেনা যাচ্ছে না। · This service type is not recognised.");

        // The shop takes money from its DSR or hands money back to it. Those two
        // are a load and a recall, recorded by their own commands and their own
        // voucher. Booking one here as a customer service would give the money the
        // same treatment as a customer's cash, which it is not.
        if (IsDsrFloat(input.Kind))
            return Error.Validation(
                "DSR-এর ব্যালেন্স নেওয়া বা দেওয়া \"DSR থেকে নেওয়া / DSR-কে দেওয়া\" বাটনে লিখুন, কাস্টমার সার্ভিসে নয়। · Record balance taken from or given to the DSR with the DSR buttons, not as a customer service.");

        // A retry of a save that already went through answers with what was saved.
        if (input.ClientRef is { } clientRef)
        {
            // Replay runs before amount and balance checks, so a repeat answers with the saved
            // entry even if the balance no longer covers it.
            var replayed = await ReplayAsync(clientRef, ct);
            if (replayed is not null)
                return Result.Success(replayed);
        }

        if (input.Amount <= 0)
            return Error.Validation(
                "পরিমাণ শূন্যের বেশি হতে হবে। · The amount must be more than zero.");

        if (input.Fee < 0 || (input.CustomerCharge is { } chargeToCheck && chargeToCheck < 0))
            return Error.Validation(
                "কমিশন বা চার্জ ঋণাত্মক হতে পারে না। · Commission and charge cannot be below zero.");

        // Today is taken from the business clock, not the server date.
        if (input.Date > (await BusinessClock.TodayAsync(_db, ct)).Item1)
            return Error.Validation(
                "ভবিষ্যতের তারিখে এন্ট্রি করা যায় না। · An entry cannot have a future date.");

        var isCommission = input.Kind == AgentTxnKind.Commission;
        var amount = Money.ToPoisha(input.Amount);
        var commission = isCommission
            ? amount
            : (input.CustomerCharge is { } chargeForSplit
                ? Money.ToPoisha(input.Fee)
                : 0m);
        // Without a separate customer charge, the fee is all cash from the customer and the split
        // commission is zero. With one, the fee is the provider's commission and the charge is the
        // cash part. A commission entry has no cash part at all.
        var cashFee = isCommission
            ? 0m
            : (input.CustomerCharge is { } back ? Money.ToPoisha(back) : Money.ToPoisha(input.Fee));
        // Income is booked on the whole fee, so a charge of 10 and a commission of 4 post 14 as
        // agent commission income.
        var fee = commission + cashFee;
        // A charge equal to or above the cash-out would leave nothing or less than nothing to pay
        // out.
        if (input.Kind == AgentTxnKind.CashOut && cashFee >= amount)
            return Error.Validation(
                "চার্জ ক্যাশ আউটের পরিমাণের কম হতে হবে। · The charge must be less than the cash-out amount.");

        // Only a commission may name one account for both, because it touches no cash drawer.
        if (!isCommission && input.FloatAccountId == input.CashAccountId)
            return Error.Validation(
                "ওয়ালেট/সিম আর ক্যাশ অ্যাকাউন্ট আলাদা হতে হবে। · The wallet or SIM and the cash account must be different.");

        var due = Money.ToPoisha(input.Due ?? 0);
        if (due < 0)
            return Error.Validation(
                "বাকি ঋণাত্মক হতে পারে না। · The due cannot be below zero.");
        // The amounts here are rounded to poisha, so half a poisha is used as the zero test
        // throughout.
        if (due > 0.005m && !IsSend(input.Kind))
            return Error.Validation(
                "শুধু ক্যাশ ইন, রিচার্জ, বিল পে বা সেন্ড মানি বাকিতে দেওয়া যায়। · Only a cash-in, recharge, bill pay or send money can be left due.");

        // The discount is what the shop gives the customer off the send.
        if (input.CustomerDiscount is not null && input.CustomerDiscountPercent is not null)
            return Error.Validation(
                "ছাড় টাকায় দিন অথবা শতাংশে, দুটো একসাথে নয়। · Give the discount in taka or in percent, not both.");

        decimal discount;
        if (input.CustomerDiscountPercent is { } percent)
        {
            if (percent < 0 || percent > 100)
                return Error.Validation(
                    "ছাড়ের শতাংশ ০ থেকে ১০০-এর মধ্যে হতে হবে। · The discount percent must be between 0 and 100.");
            // Percent discounts round half away from zero to two places, so 2.5 percent of 333.33
            // gives 8.33.
            discount = Math.Round(amount * percent / 100m, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            discount = Money.ToPoisha(input.CustomerDiscount ?? 0);
        }

        if (discount < 0)
            return Error.Validation(
                "ছাড় ঋণাত্মক হতে পারে না। · The discount cannot be below zero.");
        if (discount > 0.005m && !IsSend(input.Kind))
            return Error.Validation(
                "ছাড় শুধু ক্যাশ ইন, রিচার্জ, বিল পে বা সেন্ড মানিতে দেওয়া যায়। · A discount can only be given on a cash-in, recharge, bill pay or send money.");
        if (discount > amount + 0.005m)
            return Error.Validation(
                "ছাড় পাঠানো পরিমাণের বেশি হতে পারে না। · The discount cannot be more than the amount sent.");
        // A discount below half a poisha is treated as none so it stores as null and posts no
        // line.
        if (discount <= 0.005m)
            discount = 0m;

        // What the customer actually paid. The customer owes the amount plus the
        // shop's charge less the discount.
        if (input.Paid is { } customerPaid)
        {
            if (!IsSend(input.Kind))
                return Error.Validation(
                    "গ্রাহক কত দিলেন, তা শুধু ক্যাশ ইন, রিচার্জ, বিল পে বা সেন্ড মানিতে লেখা হয়। · What the customer paid is only entered on a cash-in, recharge, bill pay or send money.");

            var paidCash = Money.ToPoisha(customerPaid);
            var owedByCustomer = amount + cashFee - discount;
            if (paidCash < 0)
                return Error.Validation(
                    "গ্রাহক যা দিলেন তা ঋণাত্মক হতে পারে না। · What the customer paid cannot be below zero.");
            // Overpaying is refused because the extra cash would sit in the cash
            // drawer with no line showing what it is for, and the due would not be
            // what it says. The shop hands the change back instead.
            if (paidCash > owedByCustomer + 0.005m)
                return Error.Validation(
                    $"গ্রাহক দেয় ৳{owedByCustomer:#,##0.##}-এর বেশি দিতে পারেন না। বাড়তি টাকা ফেরত দিন। · The customer cannot pay more than the {owedByCustomer:#,##0.##} payable. Give the extra back as change.");

            // The due is what was not paid.
            var unpaid = Math.Max(0m, owedByCustomer - paidCash);

            // A due typed by hand has to agree with what was actually paid, or the
            // customer's balance and the cash drawer would each be wrong by the
            // difference. Refusing it is better than guessing which was meant.
            if (input.Due is not null && Math.Abs(due - unpaid) > 0.005m)
                return Error.Validation(
                    "দেওয়া টাকা আর বাকি মিলছে না। আবার চেষ্টা করুন। · What was paid and the due do not add up. Please try again.");
            // When the paid amount is given, the due always follows from it, overriding anything
            // left blank.
            due = unpaid;
        }

        // Checked after the paid branch so that both a typed due and a derived one are held to
        // what the customer owes.
        if (due > amount + cashFee - discount + 0.005m)
            return Error.Validation(
                "বাকি কাস্টমারের দেয় টাকার বেশি হতে পারে না। · The due cannot be more than what the customer has to pay.");

        // A discount has to go somewhere, recorded as a bare loss with no customer
        // and no cash it cannot be told from the shop stealing the float. Either
        // the customer is named, so the loss is that customer's and is on their
        // card, or some cash is taken toward the amount sent.
        if (discount > 0 && input.PartyId is null && amount + cashFee - discount - due <= 0.005m)
            return Error.Validation(
                "ছাড় দিলে কাস্টমার বেছে নিন, অথবা কিছু নগদ নিন। · For a discounted send, pick the customer or take some cash.");

        // A due with no customer behind it is a balance nobody can ever collect.
        if (due > 0.005m && input.PartyId is null)
            return Error.Validation(
                "যে কাস্টমার পরে বাকি দেবেন, তাঁকে বেছে নিন। · Pick the customer who will pay the due later.");

        // The provider's own payment belongs to no customer at all, so a commission
        // handed to a name would be filed against that person as if it were money
        // they owe.
        if (isCommission && input.PartyId is not null)
            return Error.Validation(
                "কোম্পানির কমিশনে কাস্টমার থাকে না। · A commission from the provider has no customer.");

        Party? party = null;
        if (input.PartyId is { } partyId)
        {
            // One customer may be entered from two screens at once.
            await UnitOfWork.LockDocumentAsync(_db, "party", partyId, ct);
            party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == partyId, ct);
            if (party is null)
                return Error.Validation(
                    "কাস্টমারকে পাওয়া যায়নি। · Customer not found.");
            // The walk-in row stands for nobody you can call, so there is no one to
            // collect from and nothing to remind about. A name has to be picked.
            if (party.IsSystemWalkIn)
                return Error.Validation(
                    "নাম আছে এমন কাস্টমার বেছে নিন, সাধারণ কাস্টমারের নামে বাকি রাখা যায় না। · Pick a named customer. A walk-in customer cannot owe a due.");
            if (party.Kind == PartyKind.Vendor)
                return Error.Validation(
                    $"{party.Name} সাপ্লায়ার। কাস্টমার বেছে নিন। · {party.Name} is a supplier. Pick a customer.");
            if (!party.IsActive)
                return Error.Validation(
                    $"{party.Name} বন্ধ করা আছে। অন্য কাস্টমার বেছে নিন। · {party.Name} is switched off. Pick another customer.");

            // Only the due is new credit. The cash the customer handed over did not
            // leave them owing anything, so refusing the whole send because the
            // limit is reached would turn away people who were paying their way.
            if (due > 0.005m &&
                await CreditLimitRefusalAsync(party, due, ct) is { } refused)
                return refused;
        }

        // Locking the wallet before reading it keeps two sends from both passing the balance check
        // on the same load.
        await UnitOfWork.LockDocumentAsync(_db, "agent-float", input.FloatAccountId, ct);

        var accounts = await _db.FinancialAccounts
            .Where(a => a.Id == input.CashAccountId || a.Id == input.FloatAccountId)
            .ToListAsync(ct);
        var floatAcct = accounts.FirstOrDefault(a => a.Id == input.FloatAccountId);
        // A commission is not money anyone handed over, so nothing comes out of a
        // cash drawer for it.
        var cash = isCommission ? floatAcct : accounts.FirstOrDefault(a => a.Id == input.CashAccountId);
        if (cash is null || floatAcct is null)
            return Error.Validation(
                "ক্যাশ বা ওয়ালেট/সিম অ্যাকাউন্ট পাওয়া যায়নি। · The cash account or the wallet/SIM was not found.");
        if (!floatAcct.IsActive || !cash.IsActive)
            return Error.Validation(
                "একটি অ্যাকাউন্ট বন্ধ করা আছে। অন্যটি বেছে নিন। · One of these accounts is switched off. Pick another.");
        // An empty ledger id would post journal lines against no account.
        if (cash.LedgerAccountId == Guid.Empty || floatAcct.LedgerAccountId == Guid.Empty)
            return Error.Validation(
                "এই অ্যাকাউন্ট হিসাবের খাতার সাথে যুক্ত নেই। অ্যাকাউন্ট পেজে এটি আবার সেভ করে চেষ্টা করুন। · This account is not linked to your books. Save it again on the Accounts page and retry.");
        // The float side must be a wallet or SIM. Drawer cash on both sides would move money
        // between drawers with no e-money.
        if (floatAcct.Type == FinancialAccountType.Cash)
            return Error.Validation(
                "ক্যাশ ড্রয়ার নয়, যে ওয়ালেট বা সিম দিয়ে টাকা যাবে সেটি বেছে নিন। · Pick the wallet or SIM the money goes through, not a cash drawer.");
        // A recharge SIM does nothing but recharge.
        if (floatAcct.Type == FinancialAccountType.Recharge &&
            input.Kind is not AgentTxnKind.Recharge and not AgentTxnKind.Commission)
            return Error.Validation(
                $"{floatAcct.Name} রিচার্জ সিম, এটি দিয়ে শুধু রিচার্জ হয়। এই কাজের জন্য ওয়ালেট বেছে নিন। · {floatAcct.Name} is a recharge SIM and can only do recharges. Pick a wallet for this.");
        if (!isCommission && cash.Type == FinancialAccountType.Recharge)
            return Error.Validation(
                "কাস্টমারের নগদ টাকা রিচার্জ সিমে যায় না। ক্যাশ ড্রয়ার বা ব্যাংক অ্যাকাউন্ট বেছে নিন। · Customer cash cannot go into a recharge SIM. Pick a cash drawer or bank account.");

        // A promotion is free load the company adds to the SIM, so what comes back
        // is more than the commission. Offering it on anything but a recharge, or
        // without saying how much, would invent that money, so neither is taken.
        if (input.OfferCashback)
        {
            // A cashback needs a commission amount because that amount is the cashback loaded onto
            // the SIM.
            if (input.Kind != AgentTxnKind.Recharge || commission <= 0)
                return Error.Validation(
                    "অফার ক্যাশব্যাক শুধু রিচার্জে হয়, আর ক্যাশব্যাকের পরিমাণ লিখতে হবে। · An offer cashback belongs on a recharge and needs the cashback amount.");
        }

        // More than the recharge itself is nonsense, and accepting it would mean
        // the SIM comes back with more load than it spent.
        if (input.OfferCashback && commission > amount)
            return Error.Validation(
                "ক্যাশব্যাক রিচার্জের পরিমাণের বেশি হতে পারে না। · The cashback cannot be more than the recharge amount.");

        // A SIM that earns its commission when its load is bought from the DSR
        // earns none on each sale.
        if (!isCommission && !input.OfferCashback && commission > 0 &&
            await CommissionPointAsync(floatAcct, ct) is AgentCommissionPoint.AtPurchase)
            return Error.Validation(
                $"{floatAcct.Name}-এর কমিশন DSR থেকে কেনার সময়েই পাওয়া গেছে, প্রতি লেনদেনে আর কমিশন হবে না। কমিশন ০ রাখুন। · {floatAcct.Name} already got its commission as extra load when you bought from the DSR, so a sale from it earns no more. Leave commission at 0. If the company sent cashback for an offer, turn on the offer option.");

        var send = IsSend(input.Kind);
        // Only the amount leaves the wallet on a send. Commission loaded with it is not counted
        // toward covering the balance here.
        if (send && floatAcct.CurrentBalance < amount)
            return Error.Validation(
                "এই ওয়ালেট বা সিমে যথেষ্ট ব্যালেন্স নেই। · Not enough balance in this wallet or SIM.");
        // The drawer only has to cover what is actually handed over, the amount less the charge
        // the shop keeps.
        if (input.Kind == AgentTxnKind.CashOut && cash.CurrentBalance < amount - cashFee)
            return Error.Validation(
                "ক্যাশ ড্রয়ারে এই টাকা দেওয়ার মতো নগদ নেই। · Not enough cash in the drawer to pay this out.");

        // An entry with the same reference is reported unless the user confirms it.
        if (!input.ConfirmDuplicateReference &&
            await DuplicateReferenceAsync(floatAcct, input.Reference, input.Date, ct) is { } twice)
            return twice;

        var txn = new AgentTransaction
        {
            Number = number ?? await _numbering.NextAsync("AGT", input.Date, ct),
            Kind = input.Kind,
            Date = input.Date,
            FloatAccountId = floatAcct.Id,
            CashAccountId = cash.Id,
            Amount = amount,
            Fee = fee,
            CashFee = cashFee,
            CustomerMsisdn = input.CustomerMsisdn?.Trim() is { Length: > 0 } c ? c : party?.Phone?.Trim(),
            Reference = input.Reference?.Trim(),
            Note = input.Note,
            ClientRef = input.ClientRef,
            PartyId = party?.Id,
            Due = due,
            CustomerDiscount = discount > 0 ? discount : null,
            OfferCashback = input.OfferCashback
        };
        _db.AgentTransactions.Add(txn);

        // Any wallet used here is marked as an agent account from then on.
        floatAcct.IsAgent = true;

        // Ensured before the branches because both the release and the fee lines credit it.
        var income = await _journal.EnsureControlAccountAsync(
            ControlAccountType.AgentCommissionIncome,
            "4930", "Agent Commission Income",
            AccountType.Income, NormalBalance.Credit, ct);

        var lines = new List<JournalLineInput>();

        if (isCommission)
        {
            // The company pays the shop directly, so the wallet goes up straight away.
            floatAcct.CurrentBalance += amount;
        }
        else if (send)
        {
            // Cash taken now is what the customer owes less what stays due, e.g. amount 1000,
            // charge 10, discount 20, due 90 gives 900 into the drawer.
            var paidNow = amount + cashFee - due - discount;
            cash.CurrentBalance += paidNow;
            var floatBefore = floatAcct.CurrentBalance;
            // The wallet loses the amount sent but gains any commission loaded with it, e.g. 1000
            // sent with 4 commission lowers it by 996.
            floatAcct.CurrentBalance += commission - amount;

            // Commission taken up front with the load is earned as that load is sold.
            var released = ReleaseFor(floatAcct.DeferredCommission, amount, floatBefore, floatAcct.CurrentBalance);
            if (released > 0)
            {
                floatAcct.DeferredCommission -= released;
                // Stored as a negative so the record shows commission leaving the deferred
                // balance.
                txn.DeferredCommission = -released;
                lines.Add(new JournalLineInput(await DeferredAccountAsync(ct), released, 0m, null, "Agent: DSR commission earned"));
                lines.Add(new JournalLineInput(income, 0m, released, null, "Agent commission"));
            }
            if (paidNow > 0.005m)
                lines.Add(new JournalLineInput(cash.LedgerAccountId, paidNow, 0m, null, "Agent: cash received"));
            if (due > 0.005m)
            {
                var receivable = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
                // The receivable line carries the customer so the due shows on their card. The
                // party is set whenever due is above zero, because a due with no customer is
                // refused earlier.
                lines.Add(new JournalLineInput(receivable, due, 0m, party!.Id, "Agent: left due"));

                var before = party!.Balance;
                party.Balance += due;
                // Runs after the balance is raised, with the old balance and the due, so the
                // credit release can work from both.
                await PartyCreditRelease.CustomerAsync(_db, party.Id, before, due, ct);
            }
            if (discount > 0)
            {
                var agentLoss = await _journal.EnsureControlAccountAsync(
                    ControlAccountType.AgentDiscountGiven,
                    "6370", "Agent Discount Given",
                    AccountType.Expense, NormalBalance.Debit, ct);
                // The discount is debited as an expense so the debits still equal the amount sent
                // plus charge.
                lines.Add(new JournalLineInput(agentLoss, discount, 0m, null, "Agent: discount given"));
            }
            // On a send the debits are cash, due and discount, and the credit is the wallet. The
            // fee and commission lines below complete the balance.
            lines.Add(new JournalLineInput(floatAcct.LedgerAccountId, 0m, amount, null, "Agent: e-money sent"));
        }
        else
        {
            // For a receive, the wallet gains the amount plus any commission, while the drawer
            // pays out the amount less the charge kept. A cash-out of 1000 with charge 10 pays
            // 990.
            floatAcct.CurrentBalance += amount + commission;
            cash.CurrentBalance -= amount - cashFee;
            lines.Add(new JournalLineInput(floatAcct.LedgerAccountId, amount, 0m, null, "Agent: e-money received"));
            lines.Add(new JournalLineInput(cash.LedgerAccountId, 0m, amount - cashFee, null, "Agent: cash paid out"));
        }
        // The commission debit to the wallet stands apart from the kind-specific lines, so it
        // posts for sends, receives and provider commission alike.
        if (commission > 0.005m)
            lines.Add(new JournalLineInput(floatAcct.LedgerAccountId, commission, 0m, null, "Agent: commission received"));
        // Fee is the commission plus the cash charge, credited once to income whatever the kind.
        if (fee > 0.005m)
            lines.Add(new JournalLineInput(income, 0m, fee, null, "Agent commission"));

        // Run before posting so a failure leaves nothing journaled.
        var through = await _branch.PostThroughAccountAsync(cash.Id, ct);
        if (through.IsFailure)
            return through.Error;

        // Journal lines and balance changes are saved together in the single save below.
        var post = await _journal.PostAsync(
            input.Date, JournalSource.Auto, null, txn.Id,
            $"{VoucherPrefix}{input.Kind} {txn.Number}", lines, ct);
        if (post.IsFailure)
            return post.Error;

        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        {
            return Error.Conflict(
                "সেভ করার সময় অ্যাকাউন্টের ব্যালেন্স বদলে গেছে। আবার চেষ্টা করুন। · An account balance changed while saving. Please try again.");
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            return Error.Conflict(
                "একই সময়ে আরেকটি এন্ট্রি সেভ হয়েছে। আবার চেষ্টা করুন। · Another entry was saved at the same moment. Please try again.");
        }
        return Result.Success(ToDto(txn, floatAcct.Name, cash.Name, floatAcct.Provider, party?.Name));
    }
}
