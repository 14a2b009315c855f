/*
 * Tells whether a coupon's discount is a percentage or a fixed amount.
 */
namespace BusinessPlatform.Domain.Sales;

public enum CouponDiscountType
{
    Percent = 0,
    Fixed = 1
}
