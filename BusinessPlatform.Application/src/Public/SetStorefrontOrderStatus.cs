using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Public;

/// <summary>Moves an order through its lifecycle.</summary>
public sealed record SetStorefrontOrderStatus(StorefrontOrderStatus Status);
