namespace BusinessPlatform.Application.Public;

/// Editing a storefront order: lines, discount, and price extras.
public sealed record UpdateStorefrontOrder(
    IReadOnlyList<UpdateStorefrontOrderLine> Lines,
    decimal DiscountAmount,
    decimal DeliveryCharge,
    decimal OtherCharge,
    string? OtherChargeLabel,
    decimal? TaxRate,
    string? DeliveryAddress,
    string? Note,
    bool? KeepCoupon = null);
