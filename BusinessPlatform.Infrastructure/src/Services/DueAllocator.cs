using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// FIFO due-allocation for Party-level payments.
///
/// Receive: oldest SalesInvoice.OpenDue first → closes the customer's receivable ledger
///          and emits PaymentAllocation rows so the receipt drills through to them.
/// Pay:     oldest Purchase.OpenDue first → closes supplier payable ledger symmetrically.
///
/// A payment may be partial — the part that is not allocated is left unallocated.
///
/// Only touches documents whose open due is greater than 0.005.
/// </summary>
internal static class DueAllocator
{
    /// <summary>
    /// Allocate `amount` for `partyId` against the party's open dues FIFO-style.
    /// Updates document.PaidAmount, emits PaymentAllocation rows in the change set, and
    /// returns the amount actually allocated (== amount unless there are no more dues).
    /// Caller is responsible for adding the Payment row + calling SaveChangesAsync.
    /// </summary>
    public static async Task<decimal> AllocateFifoAsync(
        AppDbContext db,
        Payment payment,
        Guid partyId,
        decimal amount,
        bool isIn,
        CancellationToken ct)
    {
        var remaining = amount;
        if (isIn)
        {
            // OpenDue = GrandTotal − PaidAmount − RewardRedeemed − ReturnSettled.
            var openSales = await db.SalesInvoices
                .Where(i => i.PartyId == partyId
                    && (i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled) > 0.005m
                    && i.Status != DocumentStatus.Cancelled
                    && i.Status != DocumentStatus.Draft)
                .OrderBy(i => i.Date).ThenBy(i => i.CreatedAtUtc)
                .ToListAsync(ct);
            foreach (var s in openSales)
            {
                // Stops once what is left is within the 0.005 tolerance. The same threshold is
                // used in the query, so a sub-cent residue is treated as fully applied.
                if (remaining <= 0.005m) break;
                // Capping at OpenDue means no document is paid past what it owes. Example: 150
                // against dues of 100 and 80 applies 100, then 50.
                var apply = Math.Min(remaining, s.OpenDue);
                // Skips a document whose open due is within the 0.005 tolerance, so no near-zero
                // allocation rows are emitted.
                if (apply <= 0.005m) continue;
                s.PaidAmount += apply;
                // Must run after PaidAmount changes, so the status reflects the new balance.
                s.RecomputeStatus();
                // One allocation row per touched document. Their AllocatedAmount values always sum
                // to the value this method returns.
                payment.Allocations.Add(new PaymentAllocation
                {
                    TargetType = AllocationTargetType.SalesInvoice,
                    TargetDocumentId = s.Id,
                    AllocatedAmount = apply,
                });
                remaining -= apply;
            }
        }
        else
        {
            // OpenDue = GrandTotal − PaidAmount − ReturnSettled (no reward for purchases).
            var openPurchases = await db.Purchases
                .Where(p => p.PartyId == partyId
                    && (p.GrandTotal - p.PaidAmount - p.ReturnSettled) > 0.005m
                    && p.Currency == null
                    && p.Status != DocumentStatus.Cancelled
                    && p.Status != DocumentStatus.Draft)
                .OrderBy(p => p.Date).ThenBy(p => p.CreatedAtUtc)
                .ToListAsync(ct);
            foreach (var p in openPurchases)
            {
                if (remaining <= 0.005m) break;
                // Same rules as the sales branch. Only purchases with a null Currency are picked
                // up by the query.
                var apply = Math.Min(remaining, p.OpenDue);
                if (apply <= 0.005m) continue;
                p.PaidAmount += apply;
                p.RecomputeStatus();
                payment.Allocations.Add(new PaymentAllocation
                {
                    TargetType = AllocationTargetType.Purchase,
                    TargetDocumentId = p.Id,
                    AllocatedAmount = apply,
                });
                remaining -= apply;
            }
        }
        // Equals amount unless the dues ran out. Example: 150 against 100 total due returns 100,
        // and 50 stays unallocated. With no open documents it returns 0.
        return amount - remaining;
    }
}
