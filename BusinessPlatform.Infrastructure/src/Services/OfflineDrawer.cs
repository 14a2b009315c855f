using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Lets a cash or bank account go below zero for a spend that has to be recorded anyway,
/// and tells the business owner about it. Callers invoke it right before
/// <c>SaveChangesAsync</c>, so the exemption and the notification commit together with
/// the spend they report.
///
/// Two cases qualify: a payment replayed from the offline queue (identified by its client
/// reference), and a cheque returned by the bank.
/// </summary>
internal static class OfflineDrawer
{
    /// <summary>
    /// When this entry is an offline replay or a bank return and <paramref name="account"/>
    /// is a cash or bank account that now shows a negative balance, exempts that account
    /// from the non-negative-balance check for this save and notifies the business owner.
    /// Does nothing when the business has no owner.
    /// </summary>
    public static async Task AllowBelowZeroAsync(
        AppDbContext db, Domain.Payments.FinancialAccount account, bool isReplay,
        Guid? clientRef, string what, string link, CancellationToken ct, bool bankReturn = false)
    {
        // Without a bank return, only a replay carrying a client reference qualifies; an ordinary
        // online spend returns here and stays subject to the balance check.
        if (!bankReturn && (!isReplay || clientRef is null)) return;
        if (account.Type is not
            (Domain.Enums.FinancialAccountType.Cash or Domain.Enums.FinancialAccountType.Bank))
            return;
        // Zero is not below zero, so an account emptied exactly is left alone.
        if (account.CurrentBalance >= 0) return;

        var ownerUserId = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        // No owner means no one to notify, and the account is then not exempted either, so the
        // save still faces the non-negative check.
        if (ownerUserId == Guid.Empty) return;

        // Only one account can be exempt per save; a later call for another account replaces this
        // one.
        db.CashFloorExemptAccountId = account.Id;
        db.UserNotifications.Add(new UserNotification
        {
            AegisUserId = ownerUserId,
            Type = Domain.Enums.UserNoticeType.System,
            Title = $"Drawer below zero (offline) · {account.Name}",
            // A bounced cheque is not "a spend", and "was paid offline" reads as though a
            // customer handed over money. Say what actually happened, and that the balance is
            // only what it says it is because the bank, not the till, is what returned it.
            Body = bankReturn
                ? $"{what}, but {account.Name} no longer held the money and now shows "
                  + $"{account.CurrentBalance:#,##0.##}. The cheque was returned by the bank, so "
                  + "it is recorded. Count the drawer and add the cash that is really there."
                : $"{what} was paid offline from {account.Name}, which now shows "
                  + $"{account.CurrentBalance:#,##0.##}. Another device spent from it before this "
                  + "synced. Count the drawer and add the cash that is really there.",
            LinkUrl = link,
        });
    }
}
