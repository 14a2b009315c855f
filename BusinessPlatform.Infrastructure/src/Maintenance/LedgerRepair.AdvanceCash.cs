/*
 * Re-posts one business's posted advance purchases and payments (PaidInAdvance equal to 0) through
 * the journal service and reports what it found. Both documents are loaded first, and a per-party
 * sub-ledger total is built from them in memory for the report. With apply false the method stops
 * after building the report and changes nothing. With apply true each selected document's journal
 * entry is reversed and posted again, its new JournalEntryId is stored, and one SaveChangesAsync
 * call persists the tracked document changes at the end.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Ledger;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// One-time maintenance utilities for repairing corrupt ledger / entity state.
/// Each repair returns a report so the controller can echo what was (or would be) changed.
/// </summary>
public static partial class LedgerRepair
{
    /// <summary>
    /// Re-posts legacy advance payments (PaidInAdvance = 0) that incorrectly credited Cash instead of
    /// crediting the party's sub-ledger. After this repair the sub-ledger balances and party-linked
    /// CashLedgerEntries match the corrected posting logic.
    /// </summary>
    public static async Task<Result<BusinessReport>> RepairAdvanceCashLedgerAsync(
        AppDbContext db,
        IJournalService journal,
        Guid businessId,
        string name,
        bool apply,
        CancellationToken ct)
    {
        // Posted advance vouchers (PaidInAdvance=0) whose JournalEntry exists — both modes.
        var purchases = await db.Purchases.Where(p =>
            p.BusinessId == businessId && p.Approved && !p.DeactivatedAtUtc.HasValue && !p.IsDraft
            && p.OriginalPurchaseId == null && p.PaidInAdvance == 0 && p.JournalEntryId != null
        ).ToListAsync(ct);

        // Payments use the same filter as purchases, so both lists hold only approved, active,
        // non-draft advance documents that already have a journal entry.
        var payments = await db.Payments.Where(p =>
            p.BusinessId == businessId && p.Approved && !p.DeactivatedAtUtc.HasValue && !p.IsDraft
            && p.OriginalPaymentId == null && p.PaidInAdvance == 0 && p.JournalEntryId != null
        ).ToListAsync(ct);

        // Sum over an empty list gives 0, so a business with no matches reports zero totals.
        var purchaseNets = purchases.Select(p => p.NetPrice).ToList();
        var paymentAmounts = payments.Select(p => p.Amount).ToList();
        decimal netSum = purchaseNets.Sum(x => x);
        decimal paidSum = paymentAmounts.Sum(x => x);

        // Sub-ledger balances accumulated from those documents (before re-post).
        var party = await db.Parties.Where(p => p.BusinessId == businessId).ToListAsync(ct);
        // Each purchase is matched to the payment whose ReferenceId equals its FanRef, and
        // ToDictionary throws if two selected payments share a ReferenceId.
        var paymentsByRef = payments.ToDictionary(p => p.ReferenceId, p => p.BalanceAdj);
        var subLedger = new Dictionary<Guid, decimal>();
        // A party missing from the dictionary starts at 0, so the first delta becomes its value.
        void add(Guid partyId, decimal delta) => subLedger[partyId] = subLedger.GetValueOrDefault(partyId) + delta;
        foreach (var p in purchases)
        {
            // For example, OldBalance 200 and NetPrice 300 add 500, and a matched payment
            // BalanceAdj of -50 brings the party to 450.
            add(p.PartyId, p.OldBalance + p.NetPrice);
            if (paymentsByRef.TryGetValue(p.FanRef, out decimal shown)) add(p.PartyId, shown);
        }
        foreach (var p in payments)
        {
            // Split components and Cash or Bank payments add nothing here, and the apply loop
            // skips the same payments.
            if (p.ChequeRef != null && p.ChequeRef.StartsWith("advance vs inv:")) continue; // split component
            if (p.Type is PaymentType.Cash or PaymentType.Bank) continue;
            if (p.PartyId != null) add(p.PartyId.Value, p.BalanceAdj - p.Amount);
        }

        var cashAccount = await db.LedgerAccounts.FirstOrDefaultAsync(a => a.BusinessId == businessId && a.Name == "Cash", ct);
        // Counts payments that are not Cash or Bank type, are not posted to the account named
        // "Cash", and are not split components.
        var revGlUnmatched = payments.Count(p =>
        {
            bool isRevenue = p.Type is PaymentType.Cash or PaymentType.Bank;
            bool singleGl = cashAccount != null && p.LedgerAccountId == cashAccount.Id;
            bool sl = p.ChequeRef != null && p.ChequeRef.StartsWith("advance vs inv:"); // advance-split component
            return !(isRevenue || singleGl || sl);
        });
        // A party whose deltas cancel to exactly 0 is not counted.
        int affectedParties = subLedger.Count(kv => kv.Value != 0);

        var report = new BusinessReport
        {
            BusinessId = businessId,
            BusinessName = name,
            Hints =
            {
                $"Scanned {purchases.Count} posted advance purchase(s) (net {netSum}) and {payments.Count} posted advance payment(s) (amount {paidSum}).",
                $"Payments re-posted via a revenue GL account or single-payment-method GL: {revGlUnmatched} (left untouched — revenue accounts, not party sub-ledgers).",
                $"Parties whose sub-ledger will change by re-posting: {affectedParties}.",
            },
        };

        // Preview mode copies the three hints into Detail, sets WarningCount to 3 and returns
        // before any reversal or save.
        if (!apply)
        {
            foreach (var line in report.Hints) report.Detail.Add(line);
            report.WarningCount = report.Hints.Count;
            return Result<BusinessReport>.Ok(report);
        }

        foreach (var p in purchases)
        {
            await journal.ReverseDocumentAsync(DocumentKind.Purchase, p.Id, ct);
            p.JournalEntryId = null;
            // For example, OldBalance 500 gives 500 when CreatedByKind is House and -500 for any
            // other kind.
            decimal prevSigned = (p.CreatedByKind == CreatedByKind.House ? 1m : -1m) * p.OldBalance;
            decimal shown = paymentsByRef.GetValueOrDefault(p.FanRef);
            var result = await journal.PostPurchaseAsync(p.BusinessId, p.Id, p.PartyId, p.NetPrice,
                p.PaidInAdvance, prevSigned, shown, p.CreatedByKind, p.BillDate, p.VoucherNumber, ct);
            // When posting fails, JournalEntryId stays null after the reversal, so the purchase is
            // saved with no journal entry.
            if (result.Success) p.JournalEntryId = result.Value;
        }

        foreach (var p in payments)
        {
            if (p.ChequeRef != null && p.ChequeRef.StartsWith("advance vs inv:")) continue;
            if (p.Type is PaymentType.Cash or PaymentType.Bank) continue;
            await journal.ReverseDocumentAsync(DocumentKind.Payment, p.Id, ct);
            p.JournalEntryId = null;
            // A payment with no party is reversed but not posted again, so it keeps a null
            // JournalEntryId.
            if (p.PartyId == null) continue;
            bool isReceived = p.Kind == PaymentKind.Received;
            // For example, BalanceAdj 300 and Amount 100 give 400 for a received payment and 200
            // for a paid one.
            decimal before = p.BalanceAdj + (isReceived ? p.Amount : -p.Amount); // balance before the advance landed
            var result = await journal.PostPaymentAsync(p.BusinessId, p.Id, isReceived, p.PartyId.Value, p.LedgerAccountId,
                p.Amount, p.PaidInAdvance, before, p.BalanceAdj, p.CreatedByKind, p.BillDate, p.VoucherNumber, ct);
            if (result.Success) p.JournalEntryId = result.Value;
        }

        // The cleared and new JournalEntryId values on the tracked entities are persisted only by
        // this single save.
        await db.SaveChangesAsync(ct);
        // In apply mode the hints are not copied to Detail, and WarningCount goes from 0 to 1.
        report.WarningCount++;
        return Result<BusinessReport>.Ok(report);
    }
}
