/*
 * Enums for courier tracking: shipment outcome, provider, how a record was matched, and import run
 * state. Explicit values keep the numbers stable.
 */
namespace BusinessPlatform.Domain.Courier;

public enum CourierOutcome
{
    Unknown = 0,
    Pending = 1,
    Processing = 2,
    Shipped = 3,
    Delivered = 4,
    Returned = 5,
    Cancelled = 6,
    Refunded = 7
}

public enum CourierProvider
{
    Steadfast = 0,
    Pathao = 1,
    RedX = 2,
    Paperfly = 3,
    Other = 99
}

public enum CourierMatchMethod
{
    Invoice = 0,
    Tracking = 1,
    PhoneAmountDate = 2
}

public enum CourierImportStatus
{
    Running = 0,
    Completed = 1,
    Failed = 2
}
