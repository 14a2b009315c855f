using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>
/// One use of a <see cref="Coupon"/>: a plan checkout (owner + subscription payment) or a
/// desktop licence order (buyer phone + licence payment). Written Pending with the order and
/// settled Confirmed or Cancelled when the payment is decided.
/// </summary>
public class CouponRedemption : AuditableEntity
{
    public Guid CouponId { get; set; }
    public Coupon? Coupon { get; set; }

    /// <summary>The account that redeemed on a plan checkout; null for a licence order.</summary>
    public Guid? OwnerUserId { get; set; }
    public Guid? SubscriptionPaymentId { get; set; }

    /// <summary>Licence order the code was applied to; null for a plan checkout.</summary>
    public Guid? DesktopLicensePaymentId { get; set; }
    /// <summary>Canonical 880-prefixed buyer phone; the per-phone limit counts on it.</summary>
    public string? BuyerPhone { get; set; }

    public decimal DiscountAmount { get; set; }
    public CouponRedemptionStatus Status { get; set; }
}
