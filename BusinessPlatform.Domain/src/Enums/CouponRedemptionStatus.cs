namespace BusinessPlatform.Domain.Enums;
/// <summary>
/// Pending is the default value.
/// </summary>
public enum CouponRedemptionStatus
{
    Pending = 0, Confirmed = 1, Released = 2,
    /// <summary>Names the coupon services use for Released: an unpaid or undone redemption.</summary>
    Cancelled = Released, Reversed = Released
}
