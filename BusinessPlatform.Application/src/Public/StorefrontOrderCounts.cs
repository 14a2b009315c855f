namespace BusinessPlatform.Application.Public;

/// Storefront order counts per state.
public sealed record StorefrontOrderCounts(
    int New,
    int Confirmed,
    int Processing,
    int OutForDelivery,
    int Completed,
    int Cancelled);
