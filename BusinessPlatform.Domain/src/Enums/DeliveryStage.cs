/*
 * Delivery progress stages numbered 1 to 5; zero is not a stage.
 */
namespace BusinessPlatform.Domain.Enums;

public enum DeliveryStage
{
    Pending = 1,
    Processing = 2,
    Shipped = 3,
    Delivered = 4,
    Returned = 5
}
