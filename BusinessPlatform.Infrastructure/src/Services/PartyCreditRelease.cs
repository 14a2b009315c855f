using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Releases credit a party applied to invoices back onto the invoices themselves.
///
/// When a credit-creating document is posted, the credit the party had already used against
/// invoices may exceed the balance they can still use. That excess is released against the
/// invoices that carry applied credit (newest first), and each invoice's status is recomputed.
/// </summary>
internal static class PartyCreditRelease
{
    /// <summary>A sales return can leave applied credit behind. If that credit is now worth more
    /// than what the party can still use, release the excess onto their posted invoices.</summary>
    public static async Task CustomerAsync(AppDbContext db, Guid partyId, decimal balanceBefore, decimal lost, CancellationToken ct)
    {
        var saleDues     = await SaleDuesAsync(db, partyId, ct);
        var purchaseDues = await PurchaseDuesAsync(db, partyId, ct);

        // ⚠ Balance should be read BEFORE this sales return is posted (caller's responsibility).
        var usable = Math.Max(0, saleDues - purchaseDues - balanceBefore);
        // Excess is the lost credit the party can no longer use. For example, with sale dues 500,
        // purchase dues 200, balanceBefore 270 and lost 100, usable is 30 and excess is 70.
        // Rounding to cents keeps fractional leftovers from triggering a release.
        var excess = Math.Round(lost - usable, 2);

        // Amounts at or below half a cent count as zero here and in every due calculation.
        if (excess <= 0.005m)
            return; // they still have spare credit against other invoices — nothing to release

        // Release newest-invoice-first:
        var invoices = await db.SalesInvoices
            .Where(i => i.PartyId == partyId
                && i.CreditApplied > 0.005m
                && i.Status != DocumentStatus.Cancelled
                && i.Status != DocumentStatus.Draft
                && i.Status != DocumentStatus.Returned)
            .OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc)
            .ToListAsync(ct);

        // If the invoices run out first, the remaining excess stays unreleased.
        foreach (var inv in invoices)
        {
            // Each invoice gives back at most the credit it carries. With excess 70 and invoices
            // carrying 50 and 40, the first drops to 0 and the second to 20.
            var move = Math.Min(excess, inv.CreditApplied);
            inv.CreditApplied -= move;
            // Clamped so an invoice whose ReturnSettled is smaller than the move never goes
            // negative.
            inv.ReturnSettled = Math.Max(0, inv.ReturnSettled - move);
            // Status is recomputed only after both fields change, so it reflects the reduced
            // settlement.
            inv.RecomputeStatus();
            excess -= move;
            if (excess <= 0.005m) break;
        }
    }

    public static async Task SupplierAsync(AppDbContext db, Guid partyId, decimal balanceBefore, decimal lost, CancellationToken ct)
    {
        // balanceBefore is the party's balance BEFORE this credit-creating document was posted.
        var purchaseDues    = await PurchaseDuesAsync(db, partyId, ct);
        // The supplier side mirrors the customer side with the sign flipped: what the party is
        // owed on purchases counts toward their usable credit.
        var customerCredit  = balanceBefore + purchaseDues;
        var saleDues        = await SaleDuesAsync(db, partyId, ct);

        var usable = Math.Max(0, customerCredit - saleDues);
        var excess = Math.Round(lost - usable, 2);
        if (excess <= 0.005m) return;

        var invoices = await db.Purchases
            .Where(p => p.PartyId == partyId
                && p.CreditApplied > 0.005m
                && p.Status != DocumentStatus.Cancelled
                && p.Status != DocumentStatus.Draft
                && p.Status != DocumentStatus.Returned)
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc)
            .ToListAsync(ct);

        foreach (var inv in invoices)
        {
            var move = Math.Min(excess, inv.CreditApplied);
            inv.CreditApplied -= move;
            inv.ReturnSettled = Math.Max(0, inv.ReturnSettled - move);
            inv.RecomputeStatus();
            excess -= move;
            if (excess <= 0.005m) break;
        }
    }

    /// <summary>
    /// Only invoices with a positive remaining due are summed, so overpaid invoices never offset
    /// others.
    /// </summary>
    private static Task<decimal> SaleDuesAsync(AppDbContext db, Guid partyId, CancellationToken ct)
        => db.SalesInvoices.AsNoTracking()
            .Where(i => i.PartyId == partyId
                && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft
                && (i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled) > 0.005m)
            .SumAsync(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled, ct);

    /// <summary>
    /// Purchases carry no reward redemption, so only paid and return-settled amounts reduce the
    /// due.
    /// </summary>
    private static Task<decimal> PurchaseDuesAsync(AppDbContext db, Guid partyId, CancellationToken ct)
        => db.Purchases.AsNoTracking()
            .Where(p => p.PartyId == partyId
                && p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft
                && (p.GrandTotal - p.PaidAmount - p.ReturnSettled) > 0.005m)
            .SumAsync(p => p.GrandTotal - p.PaidAmount - p.ReturnSettled, ct);
}
