using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions
{
    /// <summary>
    /// A null ValidUntilUtc means the offer carries no expiry.
    /// </summary>
    public sealed record LicenceOfferDto(
        string Product,
        string Code,
        decimal DiscountAmount,
        decimal OfferPrice,
        DateTimeOffset? ValidUntilUtc);

    /// <summary>Result of coupon validation.</summary>
    public sealed record CouponPreviewDto(
        bool Valid, string Message, string? Code, decimal BaseAmount, decimal DiscountAmount, decimal PayableAmount);

    /// <summary>A coupon applied to a licence purchase.</summary>
    public sealed record LicenceCouponApplied(
        Guid CouponId, string Code, decimal Discount, Guid? AffiliateId);

    /// <summary>A coupon redemption, surfaced for admin audit.</summary>
    public sealed record CouponRedemptionDto(
        Guid Id,
        Guid CouponId,
        string CouponCode,
        Guid? OwnerUserId,
        string OwnerEmail,
        Guid? SubscriptionPaymentId,
        decimal DiscountAmount,
        CouponRedemptionStatus Status,
        DateTimeOffset CreatedAtUtc,
        Guid? DesktopLicensePaymentId = null,
        string? BuyerPhone = null);

    /// <summary>
    /// Lazy trial/period state evaluation at read time. A Trialing subscription whose
    /// trial window has lapsed, or an Active one whose period has lapsed, reads as
    /// Expired without a write.
    /// </summary>
    public static class SubscriptionState
    {
        /// <summary>
        /// All instants are DateTimeOffset, so the comparison is by absolute time regardless of
        /// offset.
        /// </summary>
        public static SubscriptionStatus At(
            SubscriptionStatus status,
            DateTimeOffset? trialEndUtc,
            DateTimeOffset? periodEndUtc,
            DateTimeOffset now)
        {
            // The comparison is strict, so at exactly the end instant the subscription still reads
            // as Trialing or Active; it reads Expired only once now is past it. A null end date
            // never expires. Other statuses, and Trialing with only a period end, pass through
            // unchanged.
            return status switch
            {
                SubscriptionStatus.Trialing when trialEndUtc is { } t && t < now => SubscriptionStatus.Expired,
                SubscriptionStatus.Active when periodEndUtc is { } p && p < now => SubscriptionStatus.Expired,
                _ => status
            };
        }
    }
}
