using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Clears WalletAdvanceSettlement links once the cash Payment/CancellationWaiver that
/// funded them is removed (reversed/voided/deleted). Per booking only ONE settlement is
/// active, so clearing the link simply lets the booking/visit report its
/// own advance rather than the gone wallet row or a void payment.
/// </summary>
internal static class AdvanceLink
{
    /// <summary>
    /// Removes the settlement link from every booking and visit funded by the given payment or
    /// waiver and lowers its advance by amount. It only edits tracked entities, so the caller must
    /// save changes.
    /// </summary>
    public static async Task ReleaseAsync(AppDbContext db, Guid? paymentId, Guid? waiverId, decimal amount, CancellationToken ct)
    {
        // With neither id set there is no link to match, so nothing is queried or changed.
        if (paymentId == null && waiverId == null) return;

        var bookings = await db.Bookings
            .Where(b => (paymentId != null && b.AdvanceSettledPaymentId == paymentId) ||
                        (waiverId != null && b.AdvanceSettledWaiverId == waiverId))
            .ToListAsync(ct);
        var appts = await db.Appointments
            .Where(b => (paymentId != null && b.AdvanceSettledPaymentId == paymentId) ||
                        (waiverId != null && b.AdvanceSettledWaiverId == waiverId))
            .ToListAsync(ct);

        // Reduce the recorded amount by the value returned to the wallet, and clear
        // the link to the removed payment or waiver.
        foreach (var x in bookings.Cast<IHoldsAdvance>().Concat(appts))
        {
            // Clamped so that returning more than was recorded leaves zero, never a negative
            // advance; for example 30 - 50 gives 0.
            x.AdvanceSettled = Math.Max(0m, x.AdvanceSettled - amount);
            // Each link is cleared only when it matches, so a row found through the waiver keeps
            // an unrelated payment link.
            if (paymentId != null && x.AdvanceSettledPaymentId == paymentId) x.AdvanceSettledPaymentId = null;
            if (waiverId != null && x.AdvanceSettledWaiverId == waiverId) x.AdvanceSettledWaiverId = null;
        }
    }
}
