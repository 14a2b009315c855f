using System.Linq.Expressions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Demo;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Security.DataOps;

/// <summary>
/// Removes a platform account outright: the businesses it owns, the rows tenancy
/// FKs do not reach (deleted in one explicit transaction), and the account's
/// Aegis login history and user row.
/// </summary>
public sealed class AccountPurgeService
{
    /// <summary>
    /// A trimmed reason must have at least this many characters. Whitespace alone, or a null
    /// reason, is rejected.
    /// </summary>
    private const int MinReasonLength = 8;

    private readonly AppDbContext _db;
    private readonly AegisDbContext _aegis;
    private readonly IAegisRepo _repo;
    private readonly IBusinessService _businesses;
    private readonly IStoragePurgeQueue _purgeQueue;
    private readonly IPermissionEvaluator _permissions;
    private readonly ICacheService _cache;
    private readonly ILogger<AccountPurgeService> _log;

    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens, giving "member-set:" followed by
    /// those digits. The key must match the one used by the writer of the member-set cache.
    /// </summary>
    private static string MembershipKey(Guid userId) => $"member-set:{userId:N}";

    public AccountPurgeService(
        AppDbContext db,
        AegisDbContext aegis,
        IAegisRepo repo,
        IBusinessService businesses,
        IStoragePurgeQueue purgeQueue,
        IPermissionEvaluator permissions,
        ICacheService cache,
        ILogger<AccountPurgeService> log)
    {
        _db = db;
        _aegis = aegis;
        _repo = repo;
        _businesses = businesses;
        _purgeQueue = purgeQueue;
        _permissions = permissions;
        _cache = cache;
        _log = log;
    }

    public async Task<Result<AccountPurgeResult>> PurgeAsync(
        Guid operatorUserId, Guid targetUserId, string confirmEmail, string reason, CancellationToken ct)
    {
        // A null reason is treated as empty, so it fails the length check instead of throwing.
        var why = (reason ?? string.Empty).Trim();
        if (why.Length < MinReasonLength)
            return Error.Validation("Say why this account is being erased — the reason is recorded.");
        // Reasons are cut to 512 characters after trimming. A 600-character reason is logged and
        // passed to the business purge as its first 512 characters.
        if (why.Length > 512) why = why[..512];

        if (targetUserId == operatorUserId)
            return Error.Validation("That is your own account. Erasing it from here would lock you out of the console.");

        var user = await _repo.GetUserAsync(targetUserId, ct);
        if (user is null) return Error.NotFound("That account no longer exists.");

        // Type-the-email confirmation: the operator must name the exact address of
        // the account being erased.
        if (!string.Equals(confirmEmail?.Trim(), user.Email, StringComparison.OrdinalIgnoreCase))
            return Error.Validation("The typed email does not match — type the account's exact email address to confirm.");

        // Never erase another platform operator from the console.
        var targetPermissions = await _permissions.GetEffectiveStringsAsync(user.Id, ct);
        // The operator check looks at both role names and effective permissions. Roles with a null
        // or empty name are dropped so they cannot affect the check.
        if (PlatformPermissions.IsOperatorAccount(
                user.UserRoles.Select(r => r.Role?.Name ?? string.Empty)
                    .Where(n => n.Length > 0).ToList(), targetPermissions))
            return Error.Forbidden(
                "That is a platform operator account. Remove its operator roles first if it really is to be erased.");

        // Refuse while money positions hang off this account's identity, so the
        // delete does not fail midway and leave a half-erased account.
        var moneyBlock = await MoneyBlockerAsync(targetUserId, ct);
        // Every refusal above happens before anything is deleted, so a rejected request leaves the
        // account untouched.
        if (moneyBlock is not null) return Error.Validation(moneyBlock);

        // Captured here for the log and the result, because the user row is deleted further down.
        var email = user.Email;

        // The businesses this account owns.
        var purgeReason = $"Account erased by a platform operator: {why}";
        // Owned businesses go first. The account-level deletes below run afterwards and are not in
        // the same transaction as this call.
        var businessesPurged = await _businesses.PurgeOwnedBusinessesAsync(targetUserId, purgeReason, ct);

        // Destinations the account was identified by (login email, phone).
        var destinations = (new[] { user.Email, user.PhoneNumber })
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d!.Trim())
            .Distinct()
            .ToList();

        // Rows tenancy FKs do not reach. Each statement is idempotent, so re-running
        // a partially failed erase only deletes what is still there.
        var appRows = await PurgeAppRowsAsync(targetUserId, purgeReason, destinations, ct);

        // Aegis rows: login history first, then the Aegis user row.
        await _aegis.LoginAttempts
            .Where(a => a.UserId == targetUserId)
            .ExecuteDeleteAsync(ct);
        // Login attempts are removed before the user row they belong to.
        await _aegis.Users
            .Where(u => u.Id == targetUserId)
            .ExecuteDeleteAsync(ct);

        // The memberships were removed with the account; drop the cached member-set.
        await _cache.RemoveAsync(MembershipKey(targetUserId), ct);

        // Logged at warning level so every erase, with its operator and reason, stands out in the
        // logs.
        _log.LogWarning(
            "Operator {OperatorId} erased account {UserId} ({Email}): {Businesses} business(es), {Rows} account row(s). Reason: {Reason}",
            operatorUserId, targetUserId, email, businessesPurged, appRows, why);

        return Result.Success(new AccountPurgeResult(targetUserId, email, businessesPurged, appRows));
    }

    /// <summary>
    /// Erases a DEMO account together with its demo session.
    ///
    /// Returns false when <paramref name="userId"/> is not a demo account, so this
    /// never erases a real one.
    /// </summary>
    public async Task<bool> EraseDemoAccountAsync(Guid userId, string reason, CancellationToken ct)
    {
        // The demo session is what marks an account as a demo. Without one, nothing is deleted and
        // the method returns false.
        var demo = await _db.DemoSessions.FirstOrDefaultAsync(d => d.UserId == userId, ct);
        if (demo is null) return false;

        await _businesses.PurgeOwnedBusinessesAsync(userId, reason, ct);
        // The user may already be missing. The destination list is then empty, and the OTP cleanup
        // is skipped.
        var u = await _repo.GetUserAsync(userId, ct);
        var destinations = new[] { u?.Email, u?.PhoneNumber }
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d!.Trim())
            .Distinct()
            .ToList();
        await PurgeAppRowsAsync(userId, reason, destinations, ct);

        await _aegis.LoginAttempts.Where(a => a.UserId == userId).ExecuteDeleteAsync(ct);
        await _aegis.Users.Where(x => x.Id == userId).ExecuteDeleteAsync(ct);
        await _cache.RemoveAsync(MembershipKey(userId), ct);
        // Only the demo path clears cached permissions here. PurgeAsync does not call
        // InvalidateAsync.
        await _permissions.InvalidateAsync(userId, ct);

        // The session row is removed last, so a failure earlier leaves it in place and the account
        // still counts as a demo on a retry.
        _db.DemoSessions.Remove(demo);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    // Money positions behind this account. Returns the reason the erase must stop,
    // or null when nothing of that kind is behind the account.
    private async Task<string?> MoneyBlockerAsync(Guid targetUserId, CancellationToken ct)
    {
        // Evaluated once, so every commission is compared against the same moment.
        var now = DateTimeOffset.UtcNow;

        // Commissions earned through this identity as a buyer. Only MATURED,
        // non-reversed rows are a blocker.
        var earned = await _db.AffiliateCommissions.AsNoTracking()
            .CountAsync(c => c.CustomerUserId == targetUserId
                          && c.Status != Domain.Enums.CommissionStatus.Reversed
                          && c.MaturesAtUtc <= now, ct);
        // Commissions that have not matured yet, or that were reversed, do not block. They are
        // deleted with the account later.
        if (earned > 0)
            return $"This account's payments have earned an affiliate partner {earned} matured commission(s). " +
                   "Erasing it would silently reduce that partner's balance. Reverse or settle the commissions first, " +
                   "or erase the businesses individually instead.";

        // The partner side: any payout that is not rejected blocks the delete.
        var partnerId = await _db.Affiliates.AsNoTracking()
            .Where(a => a.UserId == targetUserId)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        if (partnerId is { } id)
        {
            // Payouts in any status other than Rejected block the erase. That includes pending
            // requests as well as paid ones.
            var blockingPayouts = await _db.AffiliatePayouts.AsNoTracking()
                .CountAsync(p => p.AffiliateId == id
                              && p.Status != Domain.Enums.PayoutStatus.Rejected, ct);
            if (blockingPayouts > 0)
                return $"This account is an affiliate partner with {blockingPayouts} payout(s) that are requested or paid. " +
                       "Settle or reject them first — erasing the account would delete the ledger those payments came from.";
        }
        return null;
    }

    private async Task<int> PurgeAppRowsAsync(Guid userId, string reason, IReadOnlyCollection<string> destinations, CancellationToken ct)
    {
        var rows = 0;

        // One explicit transaction, wrapped in the provider's execution strategy so
        // the whole unit is retried together.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Reset on each attempt: the execution strategy may run this lambda again after a
            // transient failure, and a count left from a failed attempt must not leak into the
            // result.
            rows = 0;
            // The transaction is opened inside the strategy's delegate because a retrying strategy
            // rejects a user-started transaction that spans several retried operations. The whole
            // unit either commits or is replayed from the start.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);

            // The count comes only from the final successful attempt.
            rows = await DeleteAccountRowsAsync(userId, reason, destinations, ct);

            await tx.CommitAsync(ct);
        });
        return rows;
    }

    private async Task<int> DeleteAccountRowsAsync(Guid userId, string reason, IReadOnlyCollection<string> destinations, CancellationToken ct)
    {
        var rows = 0;

        // Affiliate state: commissions and referrals on this identity, then, if the
        // account is a partner, its commissions, referrals, payouts, daily clicks and
        // finally the partner row itself.
        rows += await _db.AffiliateCommissions.Where(c => c.CustomerUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.AffiliateReferrals.Where(r => r.ReferredUserId == userId).ExecuteDeleteAsync(ct);
        var partnerId = await _db.Affiliates.AsNoTracking()
            .Where(a => a.UserId == userId)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        if (partnerId is { } id)
        {
            // This runs after the delete by CustomerUserId, so commissions that are both earned by
            // this partner and paid by this identity are already gone. The total counts each row
            // only once.
            rows += await _db.AffiliateCommissions.Where(c => c.AffiliateId == id).ExecuteDeleteAsync(ct);
            rows += await _db.AffiliateReferrals.Where(r => r.AffiliateId == id).ExecuteDeleteAsync(ct);
            rows += await _db.AffiliatePayouts.Where(p => p.AffiliateId == id).ExecuteDeleteAsync(ct);
            rows += await _db.AffiliateClicksDaily.Where(c => c.AffiliateId == id).ExecuteDeleteAsync(ct);
            // The partner row is deleted last, after every row that references it by AffiliateId,
            // so that no dependent row is left pointing at a missing partner.
            rows += await _db.Affiliates.Where(a => a.Id == id).ExecuteDeleteAsync(ct);
        }

        // Subscription/coupon ledger of this user.
        var subscriptionIds = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == userId)
            .Select(s => s.Id)
            .ToListAsync(ct);
        rows += await _db.CouponRedemptions.Where(r => r.OwnerUserId == userId).ExecuteDeleteAsync(ct);
        // Skipped when there are no subscriptions, so no query runs with an empty id list.
        if (subscriptionIds.Count > 0)
            rows += await _db.SubscriptionPayments.Where(p => subscriptionIds.Contains(p.SubscriptionId)).ExecuteDeleteAsync(ct);
        // Payments are deleted above before their subscriptions, so none are left referring to a
        // deleted subscription.
        rows += await _db.Subscriptions.Where(s => s.OwnerUserId == userId).ExecuteDeleteAsync(ct);

        // Per-account rows (IgnoreQueryFilters: a soft-deleted account is still erasable).
        rows += await _db.BusinessMembers.IgnoreQueryFilters().Where(m => m.AegisUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.UserNotifications.IgnoreQueryFilters().Where(n => n.AegisUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.UserPreferences.Where(p => p.AegisUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.LearningProgress.Where(p => p.AegisUserId == userId).ExecuteDeleteAsync(ct);

        // Account profile, email verification tokens and marketing identity.
        rows += await _db.AccountProfiles.Where(p => p.UserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.EmailVerificationTokens.Where(t => t.UserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.MarketingIdentities.Where(m => m.UserId == userId).ExecuteDeleteAsync(ct);

        // Push registrations.
        rows += await _db.PushSubscriptions.Where(p => p.AegisUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.ExpoPushTokens.Where(p => p.AegisUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.DesktopDevices.Where(p => p.AegisUserId == userId).ExecuteDeleteAsync(ct);

        // SMS credit entries, top-up orders and wallet; outreach addressed to the user.
        rows += await _db.SmsCreditEntries.Where(e => e.OwnerUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.SmsTopUpOrders.Where(o => o.OwnerUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.SmsWallets.Where(w => w.OwnerUserId == userId).ExecuteDeleteAsync(ct);
        rows += await _db.OutreachMessages.Where(m => m.RecipientUserId == userId).ExecuteDeleteAsync(ct);

        // OTP challenges carry the account's email / phone destination. These have no
        // account FK, so they are keyed by destination.
        if (destinations.Count > 0)
            rows += await _db.OtpChallenges.Where(o => destinations.Contains(o.Destination)).ExecuteDeleteAsync(ct);

        // Files under this user's storage prefix go to the purge queue.
        _purgeQueue.EnqueuePrefix($"users/{userId:n}/", null, reason);

        // ExecuteDeleteAsync runs straight against the database and bypasses the change tracker.
        // This call only persists changes that were already tracked on _db.
        await _db.SaveChangesAsync(ct);
        return rows;
    }
}
