/*
 * Declares immutable records for sales coupons: a per-invoice row for coupon redemption reports,
 * the input for saving a coupon, and the request and result of checking a coupon code against a
 * bill amount.
 */
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

public sealed record CouponRedemptionRow(
    Guid InvoiceId,
    string Number,
    DateOnly Date,
    string Party,
    decimal BillTotal,
    decimal CouponDiscount,
    decimal Reversed,
    decimal Net,
    string Status);

/// <summary>
/// Only Code, Description, DiscountType and Value must be supplied; a null date, cap or limit
/// leaves that restriction unset.
/// </summary>
public sealed record SaveSalesCoupon(
    string Code,
    string Description,
    CouponDiscountType DiscountType,
    decimal Value,
    decimal? MaxDiscount = null,
    decimal MinPurchase = 0,
    DateOnly? StartsOn = null,
    DateOnly? EndsOn = null,
    int? UsageLimit = null,
    int? PerCustomerLimit = null,
    bool IsActive = true);

public sealed record CouponCheckInput(string Code, decimal BillAmount, Guid? PartyId,
    Guid? CorrectingInvoiceId = null);

/// <summary>
/// Carries the computed Discount alongside the coupon's stored terms.
/// </summary>
public sealed record CouponCheckResult(
    Guid CouponId,
    string Code,
    string Description,
    decimal Discount,
    CouponDiscountType DiscountType,
    decimal Value,
    decimal? MaxDiscount,
    decimal MinPurchase);
