using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>A return request: optional date, damaged lines, whether the advance is kept as credit, and a reason.</summary>
public sealed record ReturnParcel(
    DateOnly? Date = null,
    IReadOnlyList<DamagedLine>? Damaged = null,
    bool KeepAdvanceAsCredit = false,
    string? Reason = null);

/// <summary>Move a delivery challan's delivery stage.</summary>
public sealed record SetDeliveryStage(DeliveryStage Stage);

/// <summary>
/// Transport details given when moving a delivery challan. Every field is
/// optional.
/// </summary>
public sealed record ChallanDispatch(
    string? VehicleNo = null,
    string? DriverName = null,
    string? DriverPhone = null,
    string? Carrier = null,
    string? Packages = null,
    string? Address = null,
    string? Note = null);

/// <summary>A sales coupon with its running totals and display status.</summary>
public sealed record SalesCouponDto(
    Guid Id,
    string Code,
    string? Description,
    CouponDiscountType DiscountType,
    decimal Value,
    decimal? MaxDiscount,
    decimal MinPurchase,
    DateOnly? StartsOn,
    DateOnly? EndsOn,
    int? UsageLimit,
    int? PerCustomerLimit,
    bool IsActive,
    int TimesUsed,
    decimal TotalDiscountGiven,
    DateTimeOffset CreatedAtUtc,
    decimal DiscountReversed = 0m,
    decimal NetDiscount = 0m);
