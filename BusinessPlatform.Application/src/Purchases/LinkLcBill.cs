namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Links a bill-only Purchase into this Letter-of-Credit Purchase.
/// </summary>
public sealed record LinkLcBill(Guid PurchaseId);
