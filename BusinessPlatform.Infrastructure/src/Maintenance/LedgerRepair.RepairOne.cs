/*
 * Repairs and audits one business's ledger through one shared context. The write steps adjust
 * tracked entities first: they cap over-settled purchase returns, reallocate unallocated
 * party-payment surplus, restate document statuses and, when applying, post missing party
 * openings. Read-only AsNoTracking queries then measure drift between party, stock, inventory and
 * money-account figures and the journal. At the end the tracked changes are either saved under a
 * concurrency guard or discarded for a preview, and every figure goes into one BusinessReport.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// Targeted ledger repair for one business. Documents and payments are brought
/// back in line with their own settlement figures; sub-ledger, stock, inventory
/// and cash-account gaps are only reported. A preview (apply = false) discards
/// every change before returning.
/// </summary>
public static partial class LedgerRepair
{
    /// <summary>Touches exactly one business. Idempotent: a clean tenant yields all zeros.</summary>
    public static async Task<Result<BusinessReport>> RepairOneAsync(AppDbContext db, Guid businessId, string name, bool apply, IJournalService journal, CancellationToken ct)
    {
        // Purchases whose return settlement exceeds the open due: cap it at the due.
        var overCommitted = await db.Purchases
            .Where(p => p.Status != DocumentStatus.Cancelled && p.GrandTotal - p.PaidAmount - p.ReturnSettled < -0.005m)
            .ToListAsync(ct);
        // Sums how far each capped purchase's return settlement exceeded its due, before the cap
        // overwrites it.
        decimal overCommittedAmount = 0m;
        foreach (var p in overCommitted)
        {
            // A paid amount above the grand total would give a negative due, so the due is floored
            // at zero. Example: total 100, paid 80, return settled 30 gives due 20, adds 10 to the
            // total and caps the settlement at 20; with paid 110 the due is 0 and all 30 is
            // counted.
            var due = Math.Max(0m, p.GrandTotal - p.PaidAmount);
            overCommittedAmount += p.ReturnSettled - due;
            p.ReturnSettled = due;
        }

        // Party payments with an unallocated surplus (consignment advances excluded).
        var openPayments = await db.Payments
            .Where(p => p.PartyId != null && p.Status != DocumentStatus.Cancelled && p.Amount - p.AllocatedAmount > 0.005m
                && (p.OriginDocumentId == null || !db.ConsignmentAdvances.Any(a => a.Id == p.OriginDocumentId)))
            .OrderBy(p => p.Date)
            .ThenBy(p => p.CreatedAtUtc)
            .ToListAsync(ct);

        // Credit already applied on documents, per party: it consumes surplus first.
        var salesCredit = await db.SalesInvoices
            .Where(i => i.CreditApplied > 0m && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Voided)
            .GroupBy(i => i.PartyId)
            .Select(g => new { g.Key, Sum = g.Sum(i => i.CreditApplied) })
            .ToDictionaryAsync(g => g.Key, g => g.Sum, ct);
        // Payments going out draw on this purchase credit, and payments coming in draw on the
        // sales credit above; both are keyed by party.
        var purchaseCredit = await db.Purchases
            .Where(p => p.CreditApplied > 0m && p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft && p.Status != DocumentStatus.Voided)
            .GroupBy(p => p.PartyId)
            .Select(g => new { g.Key, Sum = g.Sum(p => p.CreditApplied) })
            .ToDictionaryAsync(g => g.Key, g => g.Sum, ct);

        // Counters for the report; a payment counts only when the allocator actually placed money.
        int paymentsReallocated = 0, allocationsCreated = 0;
        decimal amountReallocated = 0m;
        // Payments are taken earliest date first, then by creation time, so older payments draw on
        // a party's credit pool before later ones.
        foreach (var pay in openPayments)
        {
            var credit = pay.Direction == PaymentDirection.In ? salesCredit : purchaseCredit;
            var unallocated = pay.Amount - pay.AllocatedAmount;
            // Example: amount 500 with 200 allocated leaves 300; a party credit of 120 is consumed
            // fully, leaving 180 for FIFO allocation and 0 credit for that party's later payments.
            var consumed = Math.Min(unallocated, credit.GetValueOrDefault(pay.PartyId!.Value));
            if (consumed > 0m)
            {
                // The key is present here because consumed can only be positive when the lookup
                // found a positive credit.
                credit[pay.PartyId.Value] -= consumed;
                unallocated -= consumed;
            }
            // Surplus within half a cent is treated as settled and not allocated.
            if (unallocated <= 0.005m) continue;

            // The change in this collection's count tells how many allocations the allocator added
            // to the payment.
            var allocationsBefore = pay.Allocations.Count;
            // The last argument tells the allocator whether the payment is incoming, so it picks
            // sales or purchase dues accordingly.
            var allocated = await DueAllocator.AllocateFifoAsync(db, pay, pay.PartyId.Value, unallocated, pay.Direction == PaymentDirection.In, ct);
            // A payment the allocator placed nothing for is skipped, and its AllocatedAmount and
            // the counters stay unchanged.
            if (allocated <= 0.005m) continue;
            pay.AllocatedAmount += allocated;
            paymentsReallocated++;
            amountReallocated += allocated;
            allocationsCreated += pay.Allocations.Count - allocationsBefore;
        }

        // Re-derive document statuses from their settlement figures.
        int docsRestated = 0;
        // This runs after the cap and reallocation so that it sees the figures those steps changed
        // in the same context. The list is also reused below to count overpaid invoices.
        var invoices = await db.SalesInvoices
            .Where(i => i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft)
            .ToListAsync(ct);
        foreach (var invoice in invoices)
        {
            var before = invoice.Status;
            // Only a status that actually changes counts as a restatement, so a clean tenant adds
            // nothing.
            invoice.RecomputeStatus();
            if (invoice.Status != before) docsRestated++;
        }
        // These purchases come back as the tracked instances already loaded for the cap, so the
        // capped ReturnSettled values are kept, not reloaded.
        var purchases = await db.Purchases
            .Where(p => p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft)
            .ToListAsync(ct);
        foreach (var purchase in purchases)
        {
            var before = purchase.Status;
            purchase.RecomputeStatus();
            if (purchase.Status != before) docsRestated++;
        }

        // Party opening balances that never reached the ledger.
        var posted = (await db.JournalEntries.AsNoTracking()
            .Where(j => j.SourceDocumentType == null && j.SourceDocumentId != null && j.Source == JournalSource.Opening)
            .Select(j => j.SourceDocumentId!.Value)
            .ToListAsync(ct)).ToHashSet();
        // Opening-source journal entries with no document type carry the party id as their source
        // id. The filter against them runs in memory, and only balances beyond half a cent in
        // either direction count; the system walk-in party is skipped.
        var unpostedOpenings = (await db.Parties
                .Where(p => !p.IsSystemWalkIn && (p.OpeningBalance > 0.005m || p.OpeningBalance < -0.005m))
                .ToListAsync(ct))
            .Where(p => !posted.Contains(p.Id))
            .ToList();
        // A preview only counts the missing openings and does not post them.
        if (apply)
        {
            foreach (var party in unpostedOpenings)
            {
                // Each opening is dated on the party's creation date, taken in UTC.
                var posting = await PartyOpeningJournal.PostAsync(journal, party, DateOnly.FromDateTime(party.CreatedAtUtc.UtcDateTime), ct);
                // The first failure ends the repair at once, so the save step below is never
                // reached.
                if (posting.IsFailure) return posting.Error;
            }
        }

        // Party balance vs its control-account sub-ledger (pending openings included).
        var subLedger = await (from jl in db.JournalLines.AsNoTracking()
                               join a in db.Accounts.AsNoTracking() on jl.AccountId equals a.Id
                               where jl.PartyId != null
                                     && (a.ControlType == ControlAccountType.AccountsReceivable || a.ControlType == ControlAccountType.AccountsPayable)
                               group jl by jl.PartyId!.Value into g
                               select new { PartyId = g.Key, Net = g.Sum(x => x.Debit - x.Credit) })
                              .ToDictionaryAsync(x => x.PartyId, x => x.Net, ct);
        // Openings not yet in the ledger are still part of the party balance, so they are
        // subtracted too. Otherwise every unposted party would also show as drift.
        var pendingOpening = unpostedOpenings.ToDictionary(p => p.Id, p => p.OpeningBalance);
        var partyBalances = await db.Parties.AsNoTracking()
            .Where(p => !p.IsSystemWalkIn)
            .Select(p => new { p.Id, p.Balance })
            .ToListAsync(ct);
        // Example: balance 500, sub-ledger net 300 and pending opening 200 give 0, which is no
        // drift; only gaps above one cent are kept.
        var partyDrift = partyBalances
            .Select(p => p.Balance - subLedger.GetValueOrDefault(p.Id) - pendingOpening.GetValueOrDefault(p.Id))
            .Where(g => Math.Abs(g) > 0.01m)
            .ToList();

        // An open due below minus one cent means more was settled than the invoice owed.
        var overpaidInvoices = invoices.Count(i => i.OpenDue < -0.01m);

        // Stock balances that disagree with their movement history.
        var stockDrift = await (from b in db.StockBalances.AsNoTracking()
                                let moved = db.StockMovements
                                    .Where(m => m.ProductId == b.ProductId && m.VariantId == b.VariantId && m.WarehouseId == b.WarehouseId
                                                && m.BatchNo == b.BatchNo && (b.BatchNo == "" || m.ReceivedOn == b.ReceivedOn))
                                    .Sum(m => (decimal?)m.QtyBaseDelta) ?? 0m
                                where Math.Abs(b.QtyBase - moved) > 0.0001m
                                select b.Id).CountAsync(ct);

        // Stock valuation vs the inventory control account.
        var stockValue = (await db.StockBalances.AsNoTracking()
            .SumAsync(b => (decimal?)(b.QtyBase * b.MovingAvgCost), ct)).GetValueOrDefault();
        // The report gives this debit-minus-credit total less the stock valuation, rounded to
        // cents; a positive figure means the ledger carries more than the stock is worth.
        var inventoryGl = (await (from jl in db.JournalLines.AsNoTracking()
                                  join a in db.Accounts.AsNoTracking() on jl.AccountId equals a.Id
                                  where a.ControlType == ControlAccountType.Inventory
                                  select (decimal?)(jl.Debit - jl.Credit)).SumAsync(ct)).GetValueOrDefault();

        // Money-carrying accounts vs their ledger accounts.
        var moneyAccounts = await db.FinancialAccounts.AsNoTracking()
            .Select(a => new { a.Id, a.LedgerAccountId, a.OpeningBalance, a.CurrentBalance })
            .ToListAsync(ct);
        // This list becomes an IN filter, so only journal lines on the money accounts' ledger
        // accounts are netted.
        var moneyLedgerIds = moneyAccounts.Select(a => a.LedgerAccountId).ToList();
        var moneyGl = await db.JournalLines.AsNoTracking()
            .Where(l => moneyLedgerIds.Contains(l.AccountId))
            .GroupBy(l => l.AccountId)
            .Select(g => new { g.Key, Net = g.Sum(x => x.Debit - x.Credit) })
            .ToDictionaryAsync(x => x.Key, x => x.Net, ct);
        var moneyIds = moneyAccounts.Select(a => a.Id).ToList();
        // A journal entry whose source id is a financial account's id marks that account's opening
        // balance as already posted.
        var openedInLedger = (await db.JournalEntries.AsNoTracking()
            .Where(j => j.SourceDocumentType == null && j.SourceDocumentId != null && moneyIds.Contains(j.SourceDocumentId.Value))
            .Select(j => j.SourceDocumentId!.Value)
            .ToListAsync(ct)).ToHashSet();
        // Example: current 1,000, ledger net 700 and an opening of 300 not yet posted give 0; once
        // the opening is posted it is already inside the ledger net and is not subtracted again.
        var moneyDrift = moneyAccounts
            .Select(a => a.CurrentBalance - moneyGl.GetValueOrDefault(a.LedgerAccountId) - (openedInLedger.Contains(a.Id) ? 0m : a.OpeningBalance))
            .Where(g => Math.Abs(g) > 0.01m)
            .ToList();

        // Document-sourced stock movements whose document no longer exists.
        var docIds = db.SalesInvoices.Select(x => x.Id)
            .Concat(db.SalesReturns.Select(x => x.Id))
            .Concat(db.Purchases.Select(x => x.Id))
            .Concat(db.PurchaseReturns.Select(x => x.Id));
        // The docIds query is not run separately; it becomes a subquery, and only the four
        // document-sourced movement types that have a source id are checked.
        var orphanMovements = await db.StockMovements.AsNoTracking()
            .Where(m => (m.MovementType == StockMovementType.Sale || m.MovementType == StockMovementType.SaleReturn
                         || m.MovementType == StockMovementType.Purchase || m.MovementType == StockMovementType.PurchaseReturn)
                        && m.SourceDocumentId != null
                        && !docIds.Contains(m.SourceDocumentId.Value))
            .CountAsync(ct);

        // Grouping by a constant puts every matching line into a single row; with no matching
        // lines the result is null, which the report turns into zeros.
        var surplus = await (from jl in db.JournalLines.AsNoTracking()
                             join a in db.Accounts.AsNoTracking() on jl.AccountId equals a.Id
                             where a.ControlType == ControlAccountType.ExchangeGain || a.ControlType == ControlAccountType.ExchangeLoss || a.ControlType == ControlAccountType.Sales
                             group new { jl, a.ControlType } by 1 into g
                             select new
                             {
                                 // Credit minus debit makes income read as positive, and gain and
                                 // loss accounts are netted into a single figure.
                                 Gains = g.Sum(x => x.ControlType == ControlAccountType.ExchangeGain || x.ControlType == ControlAccountType.ExchangeLoss ? x.jl.Credit - x.jl.Debit : 0m),
                                 Sales = g.Sum(x => x.ControlType == ControlAccountType.Sales ? x.jl.Credit - x.jl.Debit : 0m)
                             }).SingleOrDefaultAsync(ct);

        if (apply)
        {
            // The guarded save fails with this message instead of overwriting a document that
            // changed while the repair ran.
            var saved = await ConcurrencySafeSave.SaveGuardedAsync(db, "A document changed while the repair ran — run it again.", ct);
            if (saved.IsFailure) return saved.Error;
        }
        else
        {
            // Clearing the tracker discards the caps, allocations and restated statuses, so the
            // same context can be reused after a preview.
            db.ChangeTracker.Clear();
            db.ResetUnitOfWorkState();
        }

        // Drift amounts are reported as sums of absolute values, so gaps of opposite sign add up
        // instead of cancelling.
        return Result.Success(new BusinessReport(
            businessId, name,
            overCommitted.Count, overCommittedAmount,
            paymentsReallocated, amountReallocated, allocationsCreated,
            docsRestated,
            unpostedOpenings.Count, unpostedOpenings.Sum(p => Math.Abs(p.OpeningBalance)),
            partyDrift.Count, partyDrift.Sum(d => Math.Abs(d)),
            overpaidInvoices, stockDrift, Math.Round(inventoryGl - stockValue, 2),
            moneyDrift.Count, moneyDrift.Sum(d => Math.Abs(d)),
            null,
            orphanMovements,
            Math.Round(surplus?.Gains ?? 0m, 2), Math.Round(surplus?.Sales ?? 0m, 2)));
    }
}
