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

    public async Task<IReadOnlyList<AffiliateCodeDto>> ListCodesAsync(Guid affiliateId, CancellationToken ct)
    {
        var codes = await _db.Coupons
            .Where(c => c.AffiliateId == affiliateId)
            .OrderByDescending(c => c.CreatedAtUtc)
            .ToListAsync(ct);

        var couponIds = codes.Select(c => c.Id).ToArray();

        // Attribution count and net revenue per code, so the code list is not a bare string.
        var referralsByCoupon = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => r.CouponId != null && couponIds.Contains(r.CouponId!.Value))
            .GroupBy(r => r.CouponId!.Value)
            .Select(g => new { CouponId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CouponId, x => x.Count, ct);

        // Net revenue is base minus discount summed per coupon, before any commission; a
        // redemption of 1000 with 150 off adds 850.
        var revenueByCoupon = await _db.CouponRedemptions.AsNoTracking()
            .Where(r => couponIds.Contains(r.CouponId))
            .GroupBy(r => r.CouponId)
            .Select(g => new { CouponId = g.Key, Net = g.Sum(x => x.BaseAmount - x.DiscountAmount) })
            .ToDictionaryAsync(x => x.CouponId, x => x.Net, ct);

        // Codes with no referrals or no redemptions get zero from GetValueOrDefault rather than
        // being left out of the list.
        return codes.Select(c => new AffiliateCodeDto(
            c.Id, c.Code, c.Type, c.Value,
            c.CommissionPercent,
            referralsByCoupon.GetValueOrDefault(c.Id),
            revenueByCoupon.GetValueOrDefault(c.Id),
            c.ExpiresAtUtc,
            c.MaxRedemptions,
            c.IsActive,
            c.CreatedAtUtc)).ToList();
    }

    public async Task<PagedResult<AffiliateReferralDto>> ListReferralsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var q = _db.AffiliateReferrals.AsNoTracking();
        if (affiliateId is not null)
            q = q.Where(r => r.AffiliateId == affiliateId);

        // The total is counted before paging so it reflects every matching referral, not just the
        // page returned.
        var total = await q.CountAsync(ct);

        // A converted referral carries the net amount of its first verified payment —
        // joined in rather than left as a bare "converted: true", because an operator
        // reading this list needs to see which ones are worth something and which are names.
        var rows = await (
            from r in q.OrderByDescending(x => x.ReferredAtUtc).Skip(page.Skip).Take(page.Take)
            from sub in _db.Subscriptions.Where(s => s.UserId == r.ReferredUserId).DefaultIfEmpty()
            from f in _db.Users.Where(u => u.Id == r.ReferredUserId).Select(u => u.FullName).DefaultIfEmpty()
            from e in _db.Users.Where(u => u.Id == r.ReferredUserId).Select(u => u.Email).DefaultIfEmpty()
            from a in _db.Affiliates.Where(x => x.Id == r.AffiliateId).Select(x => x.Name).DefaultIfEmpty()
            // Conversion is measured from the first verified PAYMENT, not from
            // Subscription.ConvertedAtUtc — that column is a lifecycle event ("left trial"):
            // it stays null on a customer whose cohort did not lapse on intro, so it would
            // report a paying customer as not converted.
            let conversion = _db.SubscriptionPayments
                .Where(p => p.UserId == r.ReferredUserId && p.Status == PaymentStatus.Verified)
                .OrderBy(p => p.PaidAtUtc)
                .Select(p => new { p.Currency, Value = p.BaseAmount - p.DiscountAmount })
                .FirstOrDefault()
            // Closed as soon as they are gone. Retention is a legal period, but the
            // partner's list is "my customers", and a former user is not one.
            let alive = f != null || e != null
            select new AffiliateReferralDto(
                r.Id, r.AffiliateId, a,
                alive ? r.ReferredUserId : (Guid?)null,
                f, e, r.Code, r.LandingPath, r.ReferredAtUtc,
                // A released referral reports ClosedReason, never DeletedUser. The
                // latter is the account's outcome and only the account gets it.
                r.ConvertedAtUtc != null ? AttributionStatus.Converted
                    : r.ClosedReason != null ? AttributionStatus.Closed
                    : sub != null && sub.Status == SubscriptionStatus.Cancelled ? AttributionStatus.Lost
                    : AttributionStatus.Open,
                r.ClosedReason,
                r.CustomerTrustOverridden,
                r.ConvertedAtUtc != null,
                conversion == null ? (decimal?)null : Math.Round(conversion.Value, 2, MidpointRounding.AwayFromZero),
                conversion == null ? null : conversion.Currency,
                r.CommissionPercent)).ToListAsync(ct);

        return new PagedResult<AffiliateReferralDto>(rows, total, page.Page, page.Take);
    }

    public async Task<PagedResult<AffiliateCommissionDto>> ListCommissionsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var q = _db.AffiliateCommissions.AsNoTracking();
        if (affiliateId is not null)
            q = q.Where(c => c.AffiliateId == affiliateId);

        // Count the unpaged filter first; the join below only enriches the current page and never
        // changes the total.
        var total = await q.CountAsync(ct);

        // `DefaultIfEmpty` is an outer join — INNER would drop every commission whose
        // subscription payment has since been ARCHIVED OUT of SubscriptionPayments (those
        // rows live in their own table), and the ledger, the list and the summary would all
        // silently lose earnings the moment retention runs. An affiliate that vanishes
        // from the query takes its name with it, which is why INNER cannot stay.
        var rows = await (
            from c in q.OrderByDescending(x => x.CreatedAtUtc).Skip(page.Skip).Take(page.Take)
            from p in _db.SubscriptionPayments.Where(x => x.Id == c.SubscriptionPaymentId).DefaultIfEmpty()
            from l in _db.DesktopLicenses.Where(x => x.PaymentId == c.DesktopLicensePaymentId).DefaultIfEmpty()
            from a in _db.Affiliates.Where(x => x.Id == c.AffiliateId).Select(x => x.Name).DefaultIfEmpty()
            from f in _db.Users.Where(u => u.Id == c.CustomerUserId).Select(u => u.FullName).DefaultIfEmpty()
            // Display only: the owning user's plan + cycle, read from Subscription. Sparsely
            // populated on a hand-typed renewal and absent on an archived payment, so the
            // columns can be blank — acceptable for a ledger column, and far cheaper than
            // denormalising subscription context onto every commission row.
            let owner = _db.Users.Where(u => p != null && u.Id == p.UserId).Select(u => u.Id).FirstOrDefault()
            let sub = _db.Subscriptions.Where(s => owner != default && s.UserId == owner).FirstOrDefault()
            let plan = sub == null ? null : _db.SubscriptionPlans.Where(x => x.Id == sub.PlanId).FirstOrDefault()
            select new AffiliateCommissionDto(
                c.Id, c.AffiliateId, a, c.SubscriptionPaymentId, f,
                p != null ? p.GatewayPaymentId : null,
                plan == null ? (string?)null : plan.Name,
                sub == null ? (SubscriptionCycle?)null : sub.Cycle,
                c.BaseAmount, c.Percent, c.Amount,
                c.CurrencyCode, c.Status, c.MaturesAtUtc, c.CreatedAtUtc,
                c.ReferralId, c.DesktopLicensePaymentId,
                l == null ? (string?)null : l.Code,
                l == null ? (string?)null : l.CompanyName,
                l == null ? (decimal?)null : l.Amount,
                l == null ? (string?)null : l.CurrencyCode)).ToListAsync(ct);

        return new PagedResult<AffiliateCommissionDto>(rows, total, page.Page, page.Take);
    }

    public async Task<PagedResult<AffiliatePayoutDto>> ListPayoutsAsync(
        Guid? affiliateId, PayoutStatus? status, PageRequest page, CancellationToken ct, bool openOnly = false)
    {
        var q = _db.AffiliatePayouts.AsNoTracking();
        if (affiliateId is not null)
            q = q.Where(p => p.AffiliateId == affiliateId);
        // An explicit status wins; openOnly is ignored whenever a status is given.
        if (status is not null)
            q = q.Where(p => p.Status == status);
        else if (openOnly)
            // "Still waiting on us" = requested OR approved-but-not-yet-transferred.
            q = q.Where(p => p.Status == PayoutStatus.Requested || p.Status == PayoutStatus.Approved);

        var total = await q.CountAsync(ct);

        // `DefaultIfEmpty` is an outer join — INNER would drop every payout whose
        // subscription payment has since been ARCHIVED OUT of SubscriptionPayments (those
        // rows live in their own table), and the ledger, the list and the summary would all
        // silently lose earnings the moment retention runs. An affiliate that vanishes
        // from the query takes its name with it, which is why INNER cannot stay.
        var rows = await (
            from p in q.OrderByDescending(x => x.RequestedAtUtc).Skip(page.Skip).Take(page.Take)
            from a in _db.Affiliates.Where(x => x.Id == p.AffiliateId).DefaultIfEmpty()
            from sp in _db.SubscriptionPayments.Where(x => x.Id == p.SubscriptionPaymentId).DefaultIfEmpty()
            from u in _db.Users.Where(x => x.Id == p.ProcessedByUserId).Select(x => x.FullName).DefaultIfEmpty()
            select new AffiliatePayoutDto(
                p.Id, p.AffiliateId, a == null ? "(missing)" : a.Name,
                p.Amount, p.Fee, p.NetAmount, p.CurrencyCode, p.Method, p.Status, p.Destination,
                p.RequestedAtUtc, p.ProcessedAtUtc, p.TrxId, u, p.RejectionReason, p.Note,
                p.SubscriptionPaymentId,
                // A rejected payment's gateway reference is not shown.
                sp != null && sp.Status == PaymentStatus.Rejected ? null : sp != null ? sp.GatewayPaymentId : null))
            .ToListAsync(ct);

        return new PagedResult<AffiliatePayoutDto>(rows, total, page.Page, page.Take);
    }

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

    public async Task<AffiliateOverviewDto> GetOverviewAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var affiliates = _db.Affiliates.AsNoTracking();

        var approvedTotal    = await _db.AffiliateCommissions.Where(c => c.Status == CommissionStatus.Approved).SumAsync(c => (decimal?)c.Amount, ct) ?? 0m;
        var paidTotal        = await _db.AffiliatePayouts.Where(p => p.Status == PayoutStatus.Paid).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        var paidFeeTotal     = await _db.AffiliatePayouts.Where(p => p.Status == PayoutStatus.Paid).SumAsync(p => (decimal?)p.Fee, ct) ?? 0m;
        // Open payouts reserve their amount against approved commission; the available figure
        // below floors at zero, so 500 approved with 600 reserved shows 0, not -100.
        var openReserved     = await _db.AffiliatePayouts
                                   .Where(p => p.Status == PayoutStatus.Requested || p.Status == PayoutStatus.Approved)
                                   .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        var pendingCommission = await _db.AffiliateCommissions.Where(c => c.Status == CommissionStatus.Pending).SumAsync(c => (decimal?)c.Amount, ct) ?? 0m;

        // Sparkline: last 14 days of clicks and new signups.
        var from14 = now.AddDays(-13).UtcDateTime.Date;
        var signupDays = await _db.AffiliateReferrals
            .Where(r => r.ReferredAtUtc >= from14)
            .GroupBy(r => r.ReferredAtUtc.Date)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);
        var clickDays = await _db.AffiliateClicks
            .Where(c => c.OccurredAtUtc >= from14)
            .GroupBy(c => c.OccurredAtUtc.Date)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        var series = Enumerable.Range(0, 14)
            .Select(i => {
                var day = now.AddDays(i - 13).UtcDateTime.Date;
                return new AffiliateDayPoint(day, clickDays.GetValueOrDefault(day), signupDays.GetValueOrDefault(day));
            }).ToList();

        // Funnel by current state of each referral, the headline numbers partners watch.
        var converted = await _db.AffiliateReferrals.CountAsync(r => r.ConvertedAtUtc != null, ct);
        // Every referral lands in exactly one of converted or still open, so the two counts sum to
        // the referral total.
        var stillOpen = await _db.AffiliateReferrals.CountAsync(r => r.ConvertedAtUtc == null, ct);

        return new AffiliateOverviewDto(
            await affiliates.CountAsync(ct),
            await affiliates.CountAsync(a => a.Status == AffiliateStatus.Approved && a.FirstClickAtUtc != null, ct),
            await affiliates.CountAsync(a => a.Status == AffiliateStatus.Applied, ct),
            await _db.AffiliateClicks.CountAsync(ct),
            await _db.AffiliateReferrals.CountAsync(ct),
            converted,

            stillOpen,
            0,
            approvedTotal,
            pendingCommission,
            Math.Max(0m, approvedTotal - openReserved),
            paidTotal,
            paidFeeTotal,
            await _db.AffiliatePayouts.CountAsync(p => p.Status == PayoutStatus.Requested, ct),

            series);
    }

    public async Task<ReferralResolveDto> ResolveAsync(string code, bool countClick, CancellationToken ct)
    {
        var trimmed = (code ?? "").Trim();
        // A null or blank code resolves to nothing and never touches the database.
        if (trimmed.Length == 0) return new ReferralResolveDto(null, null);

        // Both are Codes: an affiliate code and a CREDIT COUPON. Resolving only Affiliates
        // would miss a coupon-backed `?ref=`: it would pass checkout's identity check
        // ("same code, empty body") and then be dropped for having no AffiliateId.
        // Shadowing is checked at issue time in each direction, so two rows with the same
        // trimmed code never resolve to different promotions here.
        var target = await _db.ReferralCodes.AsNoTracking()
            .Where(x => x.Code.ToUpper() == trimmed.ToUpper())
            .Select(x => new { x.Code, x.Kind })
            .FirstOrDefaultAsync(ct);
        if (target is null) return new ReferralResolveDto(null, null);

        // A click is recorded only when asked AND the code is a partner's — a credit
        // coupon's clicks fire on every checkout attempt and would inflate the count.
        if (countClick && target.Kind == ReferralCodeKind.Affiliate)
        {
            // The owner is looked up by code in Affiliates on its own, so a code that names a
            // credit coupon never reaches the click path.
            var owner = await _db.Affiliates.AsNoTracking().Where(x => x.Code.ToUpper() == trimmed.ToUpper())
                .Select(x => new { x.Id, x.Status }).FirstOrDefaultAsync(ct);

            // Pending / suspended / rejected must not accrue programme traffic —
            // `?ref=CODE` is anyone's string. Only an APPROVED owner counts.
            if (owner is not null && owner.Status == AffiliateStatus.Approved)
                await RecordClickAsync(owner.Id, ct);
        }

        return new ReferralResolveDto(target.Code, target.Kind);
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
        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.Code.ToUpper() == normalized, ct);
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
            Code = affiliate.Code,
            ReferredAtUtc = DateTimeOffset.UtcNow,
            // One-tier-only, level 1. The second tier was scoped out of this programme.
            Level = 1,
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
            Status = CommissionStatus.Pending,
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
            Status = CommissionStatus.Pending,
            // Refundable up to the 30-day window, so never settle money before that day has passed.
            MaturesAtUtc = DateTimeOffset.UtcNow.AddDays(
                Math.Max(settings.HoldDays, LicenceRefundDays))
        });
    }

    public async Task ReverseForLicenceOrderAsync(Guid orderId, CancellationToken ct)
    {
        // A refund takes the credit back. Left Pending, the hold would release it into
        // the available balance and the money would settle despite the refund.
        var commission = await _db.AffiliateCommissions
            .FirstOrDefaultAsync(c => c.DesktopLicensePaymentId == orderId
                                    && c.Status == CommissionStatus.Pending, ct);
        if (commission is not null)
            commission.Status = CommissionStatus.Rejected;
    }

    public async Task ReverseForPaymentAsync(Guid paymentId, CancellationToken ct)
    {
        var commission = await _db.AffiliateCommissions
            .FirstOrDefaultAsync(c => c.SubscriptionPaymentId == paymentId && c.Status == CommissionStatus.Pending, ct);
        if (commission is not null)
            commission.Status = CommissionStatus.Rejected;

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
