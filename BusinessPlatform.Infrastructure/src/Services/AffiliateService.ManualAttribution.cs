/*
 * Credits a referred user to an approved partner by hand, and can also accrue commission for
 * payments already verified on that user's subscriptions. A new referral record is saved before
 * any accrual runs. Each accrual is delegated to AccrueForVerifiedPaymentAsync, and the
 * commissions it adds are counted from the change tracker before a second save. A user already
 * credited to a different partner is reported back and nothing is written.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    public async Task<Result<AttributeReferralResultDto>> AttributeManuallyAsync(
        Guid affiliateId, Guid referredUserId, AttributeReferralInput input, CancellationToken ct)
    {
        var affiliate = await _db.Affiliates.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == affiliateId, ct);
        if (affiliate is null) return Error.NotFound("Partner not found.");
        if (affiliate.Status != AffiliateStatus.Approved)
            return Error.Validation("Approve this partner before crediting customers to them.");
        if (affiliate.UserId == referredUserId)
            return Error.Validation("A partner cannot be credited with their own account.");

        // The lookup is by referred user alone, across all partners, so a second call for the same
        // partner reuses the existing record rather than adding another.
        var existing = await _db.AffiliateReferrals.FirstOrDefaultAsync(r => r.ReferredUserId == referredUserId, ct);
        if (existing is not null && existing.AffiliateId != affiliateId)
        {
            var other = await _db.Affiliates.AsNoTracking().Where(a => a.Id == existing.AffiliateId)
                .Select(a => a.Name).FirstOrDefaultAsync(ct);
            // This result carries created false, the other partner's referral id and name, and
            // zero accruals.
            return Result.Success(new AttributeReferralResultDto(false, existing.Id, other ?? "another partner", 0, 0, "BDT"));
        }

        // A blank code falls back to the partner's oldest coupon code, or null if the partner has
        // no coupons.
        var code = string.IsNullOrWhiteSpace(input.Code)
            ? await _db.Coupons.AsNoTracking()
                .Where(c => c.AffiliateId == affiliateId)
                .OrderBy(c => c.CreatedAtUtc)
                .Select(c => c.Code)
                .FirstOrDefaultAsync(ct)
            : Normalize(input.Code);

        var created = false;
        if (existing is null)
        {
            // A coupon id is linked only when the code matches a coupon owned by this partner. A
            // code for another partner's coupon is stored without a CouponId, and a null code is
            // stored as "MANUAL".
            var couponId = code is null ? (Guid?)null : await _db.Coupons.AsNoTracking()
                .Where(c => c.Code == code && c.AffiliateId == affiliateId).Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct);
            existing = new AffiliateReferral
            {
                AffiliateId = affiliateId,
                ReferredUserId = referredUserId,
                ReferredEmail = input.OwnerEmail.Trim(),
                Code = code ?? "MANUAL",
                CouponId = couponId
            };
            _db.AffiliateReferrals.Add(existing);
            created = true;
            await _db.SaveChangesAsync(ct);
        }

        var accrued = 0;
        var owed = 0m;
        var currency = "BDT";
        if (input.AccruePastPayments)
        {
            // Verified payments already on the account are credited from now.
            var verified = await _db.SubscriptionPayments.AsNoTracking()
                .Join(_db.Subscriptions.AsNoTracking(),
                    p => p.SubscriptionId, s => s.Id, (p, s) => new { p, s })
                .Where(x => x.s.OwnerUserId == referredUserId && x.p.Status == PaymentVerificationStatus.Verified)
                .OrderBy(x => x.p.SubmittedAtUtc)
                .Select(x => new { x.p.Id, x.p.Amount, x.p.CurrencyCode })
                .ToListAsync(ct);
            foreach (var v in verified)
            {
                // The reported currency ends as that of the last payment in submission order, or
                // the default when there are none.
                currency = v.CurrencyCode;
                await AccrueForVerifiedPaymentAsync(v.Id, referredUserId, v.Amount, v.CurrencyCode, ct);
            }

            // Count and total what was just written rather than assume every
            // attempt produced one.
            var written = _db.ChangeTracker.Entries<AffiliateCommission>()
                .Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
            // For example, three verified payments of which two produce commissions give accrued 2
            // and owed equal to those two amounts.
            accrued = written.Count;
            owed = written.Sum(c => c.Amount);
            await _db.SaveChangesAsync(ct);
        }

        return Result.Success(new AttributeReferralResultDto(created, existing.Id, null, accrued, owed, currency));
    }
}
