/*
 * Lists storefront order states; Processing (4) and OutForDelivery (5) come after Cancelled (3),
 * so a higher value does not mean a later step.
 */
namespace BusinessPlatform.Domain.Sales;

public enum StorefrontOrderStatus
{
    New = 0,
    Confirmed = 1,
    Completed = 2,
    Cancelled = 3,
    Processing = 4,
    OutForDelivery = 5,
}
