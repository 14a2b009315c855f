namespace BusinessPlatform.Application.Public;

/// <summary>Edits an order's delivery/discount charges.</summary>
public sealed record UpdateStorefrontOrderCharges(decimal DeliveryCharge, decimal DiscountAmount);
