/*
 * How a coupon's value applies: as a percentage or a fixed amount.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CouponType { Percent = 0, FixedAmount = 1 }
