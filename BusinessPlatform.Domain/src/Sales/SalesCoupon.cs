using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>A shop's own discount code for its customers.</summary>
public class SalesCoupon : TenantSoftDeleteEntity
{
    public string Code { get; set; } = null!;
    public string? Description { get; set; }
    public CouponDiscountType DiscountType { get; set; }
    public decimal Value { get; set; }
    /// <summary>Cap on a percentage discount; null = no cap.</summary>
    public decimal? MaxDiscount { get; set; }
    public decimal? MinPurchase { get; set; }
    public DateOnly? StartsOn { get; set; }
    public DateOnly? EndsOn { get; set; }
    public int? UsageLimit { get; set; }
    public int? PerCustomerLimit { get; set; }
    public bool IsActive { get; set; } = true;
}
