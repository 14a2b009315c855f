using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    private async Task<Result<PurchaseDto>> UpdateCoreAsync(Guid id, UpdatePurchase input, CancellationToken ct)
    {
        // Goods bought in a Foreign bill carry the day's rate, so their
        // posting legs are the money the bank moved — mending the source
        // currency on the bill would strand them against the supplier's
        // account. Void and enter it again with the corrected figures.
        if (await _db.Purchases.AsNoTracking().AnyAsync(p => p.Id == id && p.Currency != null, ct))
        {
            return Error.Conflict(
                "A bill in a foreign currency can't be edited here: its payments carry the day's rate. Cancel it and enter it again.");
        }

        // Normalise each payment leg to Poisha before it reaches the ledger;
        // see Money.ToPoisha.
        input = input with { Payments = Money.ToPoisha(input.Payments) };

        var purchase = await _db.Purchases
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        if (purchase is null) return Error.NotFound("Purchase not found.");
        if (await _branch.GuardDocumentAsync(purchase.BranchId, ct) is { } denied) return denied;

        if (purchase.Status == DocumentStatus.Cancelled)
            return Error.Validation("A cancelled purchase can't be edited.");

        if (await ChangeWindow.CheckAsync(
                _db, purchase.Date, purchase.CreatedAtUtc,
                $"purchase {purchase.Number}", "edited", ct) is { } window)
            return window;

        // A bill dated inside a closed period can't change — that would
        // silently rewrite a month already reported.
        if (await BooksLock.CheckAsync(_db, purchase.BusinessId, purchase.Date, ct) is { } denied_) return denied_;

        // A bill's date can't move: the ledger dates its stock records on
        // the old one, and a purchase is edited to mend values, not to move
        // it. Put a correction through a void and re-enter.
        // Which bill the branch books this against: the one it's saved under,
        // not the branch the person is standing on. A headquarters user editing
        // a branch bill books it to that branch — see BranchAccess.
        _branch.PostingBranchId = purchase.BranchId;

        // Bills that settled earlier dues (the GRN screen's "Dues shortfall")
        // carry extra engine debits this rewrite doesn't reproduce, and a bill's
        // own dues can keep receiving payments after it was saved.
        if (purchase.SettledOutstanding > 0.005m)
            return Error.Validation(
                "This purchase also settled the vendor's prior dues — editing it isn't supported. Reverse it with a purchase return instead.");
        // A bill paid in part in the supplier's own debt can't be edited: the
        // legs that were booked assume the payable is the bill minus everything
        // paid, where a rewrite would have to guess which part was
        // cash and which was the credit already recorded against the supplier.
        if (purchase.CreditApplied > 0.005m)
            return Error.Validation(
                "Part of this bill was settled from what the supplier owed you, so its supplier and payment can't be edited. Void it and enter it again.");
        // A bill that has already been returned against it can't be edited
        // either: the return's adjustment reads the payable this bill
        // provided and reverses it, and that sum moves if the total or
        // payment changes here. Change the payment with a return or a
        // further payment, or void and re-enter.
        if (purchase.ReturnedTotal > 0.005m || purchase.ReturnSettled > 0.005m)
            return Error.Validation(
                "Goods have already been returned against this purchase, so its payment can't be edited. Record a payment or a further return instead.");

        // The current payments are loaded before anything is changed, and their failure stops the
        // edit with nothing modified.
        var own = await OwnPayments.ForDocumentAsync(_db, AllocationTargetType.Purchase,
            id, "bill", ct);
        if (own.IsFailure) return own.Error;
        if (input.Date != purchase.Date)
            return Error.Validation(
                "A purchase's date can't be changed, because its stock was received on that day. Void the bill and enter it again with the right date.");
        // The total is taken from the stored bill, not the input. Edits here can't change the
        // amounts, only the supplier, payments and notes.
        var grandTotal = purchase.GrandTotal;

        // ---- Resolve & validate the (possibly new) supplier / payments ----
        Party? newParty = input.PartyId.HasValue
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == input.PartyId.Value, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (newParty is null) return Error.Validation("Supplier not found (and no walk-in party provisioned).");

        // Negative legs are refused before summing. Otherwise they could offset other legs and get
        // an overpayment past the total check.
        if (input.Payments?.Any(p => p.Amount < decimal.Zero) == true)
            return Error.Validation("A payment amount cannot be negative.");
        var newPaid = input.Payments?.Sum(p => p.Amount) ?? decimal.Zero;
        // A 0.005 tolerance absorbs rounding on two-decimal amounts. Paying up to 1000.004 on a
        // 1000 bill still passes.
        if (newPaid > grandTotal + 0.005m)
            return Error.Validation("Paid amount exceeds the purchase total.");
        // The walk-in party has no account to carry a debt, so any shortfall beyond the tolerance
        // is refused rather than booked as payable to it.
        if (newParty.IsSystemWalkIn && newPaid < grandTotal - 0.005m)
            return Error.Validation("A purchase from an unnamed supplier must be paid in full. Select the supplier to record what you owe them.");

        // Zero-amount legs are dropped here, so they create no Payment row, no journal line and no
        // account lookup.
        var payInputs = (input.Payments ?? Array.Empty<SalesPaymentInput>())
            .Where(p => p.Amount > 0m)
            .ToList();
        var payAccounts = new Dictionary<Guid, FinancialAccount>();
        if (payInputs.Count > 0)
        {
            var acctIds = payInputs.Select(p => p.FinancialAccountId).Distinct().ToList();
            payAccounts = await _db.FinancialAccounts
                .Where(a => acctIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, ct);
            // The ids are distinct, so a count mismatch means at least one account id didn't
            // resolve.
            if (payAccounts.Count != acctIds.Count)
                return Error.Validation("One or more financial accounts not found.");
            // Referenced rows, unaffected by this save: tenant but not branch.
            foreach (var acctId in payAccounts.Keys)
                if (await _branch.ForAccountAsync(acctId, ct) is { IsFailure: true } accountDenied)
                    return accountDenied.Error;
        }

        // ---- Reverse the old party-balance impact ----
        var oldParty = await _db.Parties.FirstOrDefaultAsync(p => p.Id == purchase.PartyId, ct);
        // The save lowered the supplier's balance by what stayed unpaid, so adding grandTotal
        // minus the old PaidAmount undoes it. For example, a 1000 bill with 400 paid had taken 600
        // off, and this puts the 600 back before the new figure is applied.
        if (oldParty is not null)
            oldParty.Balance += grandTotal - purchase.PaidAmount;

        // ---- Reverse the old cash-account delta (re-stamp on new accounts) ----
        var oldPayments = own.Value.Payments;
        if (oldPayments.Count > 0)
        {
            var acctIds = oldPayments.Select(p => p.FinancialAccountId).Distinct().ToList();
            var existingAccts = await _db.FinancialAccounts
                .Where(a => acctIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
            // Each old payment is cancelled and stripped of its allocation rather than deleted, so
            // its number and row stay on file. Only accounts that still exist get the amount
            // credited back.
            foreach (var pay in oldPayments)
            {
                // Reversal: we previously debited the account for `Amount`
                // (purchase payments are Out), so reverse by CREDITING it.
                if (existingAccts.TryGetValue(pay.FinancialAccountId, out var acct))
                    acct.CurrentBalance += pay.Amount;
                pay.Status = DocumentStatus.Cancelled;
                pay.AllocatedAmount = 0m;
            }
            // The old allocations are removed so that only the fresh payments below count against
            // this bill.
            _db.PaymentAllocations.RemoveRange(own.Value.Allocations);
        }

        // ---- Build the fresh journal: inventory DR (subtotal), Input VAT DR,
        //      Cash CR per payment, AP CR (payable) ----
        var journalLines = new List<JournalLineInput>();
        var paidLegs = new List<SalesPaymentDto>(); // the set, as recorded

        foreach (var pay in payInputs)
        {
            // The indexer can't miss here, because every id in payInputs was resolved and
            // count-checked above.
            var account = payAccounts[pay.FinancialAccountId];

            // What was paid is recorded as it is paid — see the matching
            // block in the create path for why these legs are not reconstructed
            // later.
            paidLegs.Add(new SalesPaymentDto(account.Name, pay.Method, pay.Amount, null));

            // A fresh Payment row so Payment Out reports pick it up; the old,
            // cancelled rows above don't.
            var payRow = new Payment
            {
                Number = await _numbering.NextAsync("PAY", input.Date, ct),
                Direction = PaymentDirection.Out,
                PartyId = newParty.Id,
                FinancialAccountId = account.Id,
                Method = pay.Method,
                Date = input.Date,
                Amount = pay.Amount,
                AllocatedAmount = pay.Amount,
                Status = DocumentStatus.Posted,
                OriginDocumentId = purchase.Id,
            };
            // The payment is fully allocated to this bill the moment it's made, which keeps
            // AllocatedAmount equal to Amount.
            payRow.Allocations.Add(new PaymentAllocation
            {
                TargetType = AllocationTargetType.Purchase,
                TargetDocumentId = purchase.Id,
                AllocatedAmount = pay.Amount,
            });
            _db.Payments.Add(payRow);
            // Purchase payments are Out, so the register balance goes down. This mirrors the
            // credit given back to the old accounts.
            account.CurrentBalance -= pay.Amount;
            // This is the credit leg against the register's own ledger account, one line per
            // payment.
            journalLines.Add(new JournalLineInput(account.LedgerAccountId, decimal.Zero, pay.Amount, null, "Cash/Bank paid"));
        }

        // The payable is worked out again from the unchanged total and the new payments. With a
        // 1000 bill and 700 now paid, 300 is owed, so the supplier's balance drops by 300. That
        // supplier may be the same party whose 600 was restored above, which leaves a net move of
        // +300.
        var payable = grandTotal - newPaid;
        newParty.Balance -= payable;

        var inventoryAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        var inputTax = await _journal.ResolveControlAccountAsync(ControlAccountType.InputTax, ct);
        var apAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct);

        // The inventory debit uses the stored SubTotal and TaxTotal. Lines aren't edited here, so
        // only the payment and AP legs differ from the original entry.
        journalLines.Add(new JournalLineInput(inventoryAccount, purchase.SubTotal, decimal.Zero, null, "Inventory received"));
        if (purchase.TaxTotal > 0.005m)
            journalLines.Add(new JournalLineInput(inputTax, purchase.TaxTotal, decimal.Zero, null, "Input VAT"));
        // Costs paid beyond the price: DR the asset it's for, against the
        // register they came out of.
        if (purchase.ExtraCostTotal > decimal.Zero && purchase.ExtraCostAccountId is { } extraAccountId)
        {
            var ledger = await _db.FinancialAccounts.AsNoTracking()
                .Where(a => a.Id == extraAccountId).Select(a => (Guid?)a.LedgerAccountId).FirstOrDefaultAsync(ct);
            if (ledger is null)
                return Error.Validation("The account this bill's costs were paid from no longer exists.");
            AddExtraCostLegs(journalLines, inventoryAccount, ledger.Value, purchase.ExtraCostTotal);
        }
        // The container's margin within that, and its VAT — the same
        // split the landed cost makes at receipt.
        await AddContainerLegsAsync(journalLines, inventoryAccount, purchase.ContainerCreditTotal, purchase.ContainerReliefTotal, ct);
        // No AP line is posted for a fully paid bill. The cash credits then balance the debits on
        // their own.
        if (payable > 0.005m)
            journalLines.Add(new JournalLineInput(apAccount, decimal.Zero, payable, newParty.Id, "Payable"));

        // The journal is replaced before the bill's fields change and before the save. A failure
        // returns early, and none of the tracked balance and payment changes above are saved.
        var replace = await RepostJournalAsync(purchase, journalLines, ct);
        if (replace.IsFailure) return replace.Error;

        purchase.PartyId = newParty.Id;
        // input.Date equals purchase.Date at this point, because any other date was refused
        // earlier.
        purchase.Date = input.Date;
        purchase.SupplierInvoiceNo = string.IsNullOrWhiteSpace(input.SupplierInvoiceNo) ? null : input.SupplierInvoiceNo.Trim();
        purchase.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        purchase.ChargesLabel = string.IsNullOrWhiteSpace(input.ChargesLabel) ? null : input.ChargesLabel.Trim();
        purchase.PaidAmount = newPaid;
        // A negative change amount is clamped to zero.
        purchase.ChangeAmount = Math.Max(decimal.Zero, input.ChangeAmount);
        // The status is derived from the new PaidAmount, so it has to run after that assignment.
        purchase.RecomputeStatus();

        // Every change above, including balances, payments, allocations and the journal, goes out
        // in this one guarded save. A concurrent edit of the bill fails it as a whole.
        var guarded = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This purchase changed while you were editing it. Reload it and apply your changes again.", ct);
        if (guarded.IsFailure) return guarded.Error;

        // The lookups for the reply run only after a successful save. They are read-only and don't
        // affect what was stored.
        var productNames = await _db.Products.AsNoTracking()
            .Where(p => purchase.Lines.Select(l => l.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var creator = (await _users.GetDisplayNamesAsync(new[] { purchase.CreatedByUserId }, ct))
            .GetValueOrDefault(purchase.CreatedByUserId);
        var units = await UnitSymbolLookup.LoadAsync(_db, purchase.Lines.Select(l => l.UnitId), ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, purchase.Lines.Select(l => l.VariantId), ct);
        return Result.Success(ToDto(purchase, newParty.Name, productNames, creator, paidLegs, units, null, null, variantNames));
    }

    /// <summary>
    /// The legs for costs paid beyond the price: the cost asset straight-lined
    /// against the register they came out of — DR the asset (it is what the
    /// payment bought), CR the register — with the credit stamped to that
    /// account's own ledger account like any other cash leg.
    /// </summary>
    private static void AddExtraCostLegs(
        List<JournalLineInput> lines, Guid inventoryAccount, Guid paidFromLedger, decimal amount)
    {
        // A zero or negative amount adds no legs, so the entry never carries an empty pair.
        if (amount <= decimal.Zero) return;
        lines.Add(new JournalLineInput(inventoryAccount, amount, decimal.Zero,
            null, "Costs paid to bring goods in"));
        lines.Add(new JournalLineInput(paidFromLedger, decimal.Zero, amount,
            null, "Costs paid to bring goods in"));
    }
}
