namespace BusinessPlatform.Infrastructure.Services;

using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// The affiliate programme: code → click → sign-up attribution → commission accrual
/// off verified funds → payout requests → maker-checker settlement.
///
/// One hard rule the whole module is built around:
///   Commission accrues BEHIND a hold, and only off money that has left a bank. A topped-up
///   balance is not earned income; a refunded payment is not either.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
    // ── Releasing a deleted user's referral footprint ──────────────────
    //
    // Account deletion asks this service to drop everything the account created here
    // before the user's own data goes. Three outcomes, decided by what is there:
    //
    //   * the coupon no checkout has ever counted with      → deleted. Nothing depended
    //     on the row; the code becomes registrable again.
    //   * a coupon customers paid with / a commission created / a payout in flight, or
    //     a referral recorded                               → suspended, with a reason
    //     saying the account behind it is gone.
    //   * neither                                           → the whole partner goes.
    //
    // Suspension, not deletion, is the branch with a reason in it. Those rows are earnings
    // history, and deleting history to satisfy a deletion is how this gets exploited:
    // create an affiliate, earn, delete the account, everything vanishes, and the money
    // that was already out the door cannot be put back.
    public async Task<AffiliateReleaseResultDto> ReleaseForUserAsync(Guid userId, CancellationToken ct)
    {
        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
        // A user with no partner record reports nothing released; the leading false tells the
        // caller there was no footprint at all.
        if (affiliate is null)
            return new AffiliateReleaseResultDto(false, Array.Empty<string>(), 0, false, false);

        var codes = await _db.Coupons.Where(c => c.AffiliateId == affiliate.Id).ToListAsync(ct);

        var freed = new List<string>();
        var kept = 0;

        foreach (var coupon in codes)
        {
            // Usage counts both coupon redemptions and subscription payments that carry the
            // coupon; a code with either is kept, so a code used only through one of the two paths
            // still counts as spent.
            if (await CodeUsageAsync(coupon.Id, ct) == 0)
            {
                _db.Coupons.Remove(coupon);
                freed.Add(coupon.Code);
            }
            else
            {
                // A kept coupon is only switched off, not detached, so its earnings history still
                // points at this partner.
                coupon.IsActive = false;   // spent, not deletable
                kept++;
            }
        }

        // The checks short-circuit: once a coupon was kept, the referral, commission and payout
        // lookups are not run at all.
        var hasHistory = kept > 0
            || await _db.AffiliateReferrals.AnyAsync(r => r.AffiliateId == affiliate.Id, ct)
            || await _db.AffiliateCommissions.AnyAsync(c => c.AffiliateId == affiliate.Id, ct)
            || await _db.AffiliatePayouts.AnyAsync(p => p.AffiliateId == affiliate.Id, ct);

        bool removed = false, suspended = false;

        if (hasHistory)
        {
            // The account the partner signed up with no longer exists. Keeping the
            // record is right; leaving it capable of programme traffic would be wrong.
            if (affiliate.Status != AffiliateStatus.Suspended)
            {
                affiliate.Status = AffiliateStatus.Suspended;
                affiliate.StatusReason = "Account deleted.";
                suspended = true;
            }

            // The partner record survives with no user and no address; later lookups by UserId,
            // including checkout context, will no longer find it.
            affiliate.UserId = null;   // nothing points back at the deleted account
            affiliate.Email  = null;   // a portal invite must not be able to find it
        }
        else
        {
            _db.Affiliates.Remove(affiliate);
            removed = true;
        }

        // All branch decisions above are staged on tracked entities, so the coupon deletions,
        // deactivations and the partner change land together in one save.
        await _db.SaveChangesAsync(ct);

        _log.LogInformation(
            "Released affiliate footprint for deleted user {UserId}: freed {Freed}, kept {Kept}, removed {Removed}",
            userId, freed.Count, kept, removed);

        return new AffiliateReleaseResultDto(true, freed, kept, removed, suspended);
    }

    /// <summary>A code is only deletable while nothing has been used against it.</summary>
    private async Task<int> CodeUsageAsync(Guid couponId, CancellationToken ct)
    {
        // Two separate counts, summed; any non-zero total makes the code non-deletable, so the
        // exact size never matters beyond zero.
        var redemptions = await _db.CouponRedemptions.CountAsync(r => r.CouponId == couponId, ct);
        var payments = await _db.SubscriptionPayments.CountAsync(p => p.CouponId == couponId, ct);
        return redemptions + payments;
    }

    // ── Partner portal reads ────────────────────────────────────────────

    public async Task<Result<AffiliatePayoutDto>> SettlePayoutAsync(
        Guid payoutId, PayoutStatus status, SettlePayoutInput input, Guid operatorUserId, CancellationToken ct)
    {
        var payout = await _db.AffiliatePayouts.FirstOrDefaultAsync(p => p.Id == payoutId, ct);
        if (payout is null)
            return Error.NotFound("Payout not found.");
        // Subscription credit settles with the payment it funded, never by hand.
        if (payout.Method == PayoutMethod.SubscriptionCredit)
            return Error.Conflict(
                "Subscription credit settles with the payment it funded, not by hand.");
        // Paid and Rejected are terminal: once either is set, no later call here can move the
        // payout again.
        if (payout.Status == PayoutStatus.Paid)
            return Error.Conflict("This payout has already been marked paid.");
        if (payout.Status == PayoutStatus.Rejected)
            return Error.Conflict("This request was already declined.");

        // Validation runs before any field is written, so a refused request leaves the tracked
        // payout unchanged.
        if (status == PayoutStatus.Paid && string.IsNullOrWhiteSpace(input.TrxId))
            return Error.Validation("Enter the transfer reference (bKash TrxID or bank reference).");
        if (status == PayoutStatus.Rejected && string.IsNullOrWhiteSpace(input.Reason))
            return Error.Validation("Give a reason so the partner knows what to fix.");

        payout.Status = status;
        payout.ProcessedByUserId = operatorUserId;
        payout.ProcessedAtUtc = DateTimeOffset.UtcNow;
        // A blank reference or note keeps what is already stored instead of erasing it.
        if (!string.IsNullOrWhiteSpace(input.TrxId))
            payout.TrxId = input.TrxId.Trim();
        if (!string.IsNullOrWhiteSpace(input.Note))
            payout.Note = input.Note.Trim();
        if (status == PayoutStatus.Rejected)
        {
            payout.RejectionReason = input.Reason?.Trim();
            // Nothing else to undo: a rejected payout never reversed any commission, because
            // balance is computed, not stored. The funds simply become requestable again.
        }

        // The name is read before the save and without tracking, so it has no effect on what is
        // written.
        var name = await _db.Affiliates.AsNoTracking()
            .Where(a => a.Id == payout.AffiliateId).Select(a => a.Name).FirstOrDefaultAsync(ct);

        await _db.SaveChangesAsync(ct);
        return Result.Success(MapPayout(payout, name));
    }

    /// <summary>
    /// One row per (affiliate, day), bumped atomically. Deliberately its own save: a
    /// click happens on an anonymous page load, and it must not drag any other write.
    /// Best effort — never let analytics fail a landing page.
    /// </summary>
    private async Task RecordClickAsync(Guid affiliateId, CancellationToken ct)
    {
        try
        {
            // The insert-or-increment runs as one statement keyed on partner and day, so
            // concurrent clicks on the same day add up on a single row instead of racing a read
            // and a write.
            await _db.Database.ExecuteSqlInterpolatedAsync($@"
INSERT INTO affiliate_clicks_daily (""Id"", ""AffiliateId"", ""Day"", ""Clicks"")
VALUES ({Guid.CreateVersion7()}, {affiliateId}, {TodayInBusinessZone()}, 1)
ON CONFLICT (""AffiliateId"", ""Day"")
DO UPDATE SET ""Clicks"" = affiliate_clicks_daily.""Clicks"" + 1", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Failed to record referral click for affiliate {AffiliateId}", affiliateId);
        }
    }

    public async Task AttributeAsync(Guid referredUserId, string? code, string? referredEmail, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;

        // Affiliate codes only — deliberately not using the on-the-fly referral-link minter,
        // which issues a credit coupon for free. Minting a coupon for an attacker-supplied
        // string (and persisting Affiliate-typed coupons per unique ?ref= value) is the very
        // arbitrary-code problem to avoid; `?ref=CODE` attributes only when the code
        // resolves to a REAL affiliate.
        var normalized = code.Trim().ToUpperInvariant();
        var coupon = await _db.Coupons.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == normalized && c.AffiliateId != null, ct);
        var affiliate = coupon is null ? null
            : await _db.Affiliates.FirstOrDefaultAsync(a => a.Id == coupon.AffiliateId, ct);
        // An unknown code and a partner that is not approved are treated the same way: the sign-up
        // stays unattributed and nothing is written.
        if (affiliate == null || affiliate.Status != AffiliateStatus.Approved)
            return;

        // A partner cannot refer themselves. The account link is the identity; the
        // address is only a fallback for a row carrying no account at all, because
        // Affiliate.Email is written at signup and never kept in step with the account.
        if (affiliate.UserId == referredUserId)
            return;
        // The address fallback applies only when the partner has no linked account; a linked
        // partner is matched by account alone.
        if (affiliate.UserId is null
            && !string.IsNullOrWhiteSpace(referredEmail)
            && string.Equals(affiliate.Email?.Trim(), referredEmail.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        // Any prior referral of this user is cleared, whichever affiliate holds it, so a
        // user carries exactly one claim (unique index on ReferredUserId).
        var priorCount = await _db.AffiliateReferrals
            .Where(r => r.ReferredUserId == referredUserId)
            .ExecuteDeleteAsync(ct);
        if (priorCount > 0)
            _log.LogWarning("Cleared {Count} prior referral(s) for user {UserId} before recording new claim by affiliate {AffId}",
                priorCount, referredUserId, affiliate.Id);

        _db.AffiliateReferrals.Add(new AffiliateReferral
        {
            AffiliateId = affiliate.Id,
            ReferredUserId = referredUserId,
            Code = normalized,
            CouponId = coupon!.Id,
            ReferredEmail = referredEmail?.Trim(),
        });

        // Attribution is saved here, unlike the accrual and reversal methods, which only stage
        // changes for the caller to save.
        await _db.SaveChangesAsync(ct);
    }

    // ── Checkout: what the partner's own purchase is worth ──────────────

    public async Task<AffiliateCheckoutContextDto> GetCheckoutContextAsync(Guid ownerUserId, CancellationToken ct)
    {
        // A referral code and the own partner balance are looked up independently, so a user with
        // a code but no partner record still gets the code with a zero balance.
        var code = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => r.ReferredUserId == ownerUserId)
            .Select(r => (string?)r.Code)
            .FirstOrDefaultAsync(ct);

        var affiliate = await _db.Affiliates.AsNoTracking()
            .FirstOrDefaultAsync(a => a.UserId == ownerUserId, ct);

        if (affiliate is null)
            return new AffiliateCheckoutContextDto(code, 0m);

        var settings = await GetSettingsAsync(ct);
        var balance = await GetBalanceAsync(affiliate, settings, ct);

        return new AffiliateCheckoutContextDto(code, balance.Available);
    }

    // ── Accrual off verified money ──────────────────────────────────────

    public async Task AccrueForVerifiedPaymentAsync(Guid paymentId, Guid ownerUserId, decimal netAmount,
        string currency, CancellationToken ct)
    {
        // Zero or negative payments never accrue, and nothing is read from the database for them.
        if (netAmount <= 0) return;

        // The referral is the owner's own, so nothing any caller passes in can change
        // who earns on this payment.
        var settings = await GetSettingsAsync(ct);
        if (!settings.Enabled) return;   // programme switched off

        // One payment, one commission. The event bus is at-least-once.
        if (await _db.AffiliateCommissions.AnyAsync(c => c.SubscriptionPaymentId == paymentId, ct)) return;

        var referral = await _db.AffiliateReferrals
            .FirstOrDefaultAsync(r => r.ReferredUserId == ownerUserId, ct);
        if (referral is null) return;

        var affiliate = await _db.Affiliates.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == referral.AffiliateId, ct);

        // Only live affiliates earn. A suspended one keeps its ledger, it just accrues nothing new.
        if (affiliate is null || affiliate.Status != AffiliateStatus.Approved)
            return;

        // A referral not yet converted earns the first-payment rate; later payments are recurring.
        var isFirst = referral.ConvertedAtUtc == null;

        // With recurring commission off, only the payment that converts the referral earns.
        if (!affiliate.RecurringCommission && !isFirst)
            return;

        // A first payment uses the partner's own rate when it is above zero, else the programme
        // rate; recurring uses the partner's recurring rate if set, else the programme's.
        var percent = isFirst
            ? affiliate.CommissionPercent > 0 ? affiliate.CommissionPercent : settings.CommissionPercent
            : affiliate.RecurringCommissionPercent ?? settings.RecurringCommissionPercent;

        // Commission is computed off the money YOU received, rounded once, in one place.
        var amount = Math.Round(netAmount * percent / 100m, 2, MidpointRounding.AwayFromZero);
        // A rate of zero or a tiny payment can round to nothing; then no commission is recorded
        // and the referral stays unconverted.
        if (amount <= 0) return;

        var now = DateTimeOffset.UtcNow;

        // The first commission is the one that converts the referral. Mark it ON THIS write.
        if (isFirst) referral.ConvertedAtUtc = now;

        _db.AffiliateCommissions.Add(new AffiliateCommission
        {
            AffiliateId = affiliate.Id,
            ReferralId = referral.Id,
            SubscriptionPaymentId = paymentId,
            CustomerUserId = ownerUserId,

            BaseAmount = netAmount,
            Percent = percent,
            Amount = amount,
            CurrencyCode = currency,
            Status = CommissionStatus.Accrued,
            MaturesAtUtc = now.AddDays(settings.HoldDays),
        });
    }

    public async Task AccrueForLicenceOrderAsync(Guid orderId, Guid affiliateId, decimal netAmount,
        string currency, CancellationToken ct)
    {
        if (netAmount <= 0) return;
        var settings = await GetSettingsAsync(ct);
        if (!settings.Enabled) return;   // same kill switch as subscriptions
        if (await _db.AffiliateCommissions.AnyAsync(c => c.DesktopLicensePaymentId == orderId, ct))
            return;   // at-least-once event bus — one order, one commission

        // Only an approved affiliate earns.
        var affiliate = await _db.Affiliates.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == affiliateId, ct);
        if (affiliate is null || affiliate.Status != AffiliateStatus.Approved)
            return;

        // Licence orders always earn the first-payment rate; there is no recurring rate for them.
        var percent = affiliate.CommissionPercent > 0 ? affiliate.CommissionPercent : settings.CommissionPercent;
        var amount = Math.Round(netAmount * percent / 100m, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0) return;

        _db.AffiliateCommissions.Add(new AffiliateCommission
        {
            AffiliateId = affiliate.Id,
            DesktopLicensePaymentId = orderId,
            BaseAmount = netAmount,
            Percent = percent,
            Amount = amount,
            CurrencyCode = currency,
            Status = CommissionStatus.Accrued,
            // Refundable up to the 30-day window, so never settle money before that day has passed.
            MaturesAtUtc = DateTimeOffset.UtcNow.AddDays(
                Math.Max(settings.HoldDays, LicenceRefundDays))
        });
    }

    public async Task ReverseForLicenceOrderAsync(Guid orderId, CancellationToken ct)
    {
        // A refund takes the credit back. Left Accrued, the hold would release it into
        // the available balance and the money would settle despite the refund.
        var commission = await _db.AffiliateCommissions
            .FirstOrDefaultAsync(c => c.DesktopLicensePaymentId == orderId
                                    && c.Status == CommissionStatus.Accrued, ct);
        if (commission is not null)
            commission.Status = CommissionStatus.Reversed;
    }

    public async Task ReverseForPaymentAsync(Guid paymentId, CancellationToken ct)
    {
        var commission = await _db.AffiliateCommissions
            .FirstOrDefaultAsync(c => c.SubscriptionPaymentId == paymentId && c.Status == CommissionStatus.Accrued, ct);
        if (commission is not null)
            commission.Status = CommissionStatus.Reversed;

        // A subscription paid for with affiliate credit is bought by exactly one payment.
        // Rejecting the credit payout hands the money back to the affiliate's balance.
        var credit = await _db.AffiliatePayouts.FirstOrDefaultAsync(p =>
            p.SubscriptionPaymentId == paymentId && p.Method == PayoutMethod.SubscriptionCredit
            && p.Status != PayoutStatus.Rejected, ct);

        if (credit is not null)
        {
            // Like the commission change above, this is staged only; the caller's save commits
            // both.
            credit.Status = PayoutStatus.Rejected;
            credit.RejectionReason = "The subscription payment it was applied to was rejected.";
            credit.ProcessedAtUtc = DateTimeOffset.UtcNow;
        }
    }
}
