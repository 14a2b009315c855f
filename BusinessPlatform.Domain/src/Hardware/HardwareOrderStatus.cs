/*
 * Lists hardware order states with explicit values from Pending (0) to Rejected (5).
 */
namespace BusinessPlatform.Domain.Hardware;

public enum HardwareOrderStatus
{
    Pending = 0, Confirmed = 1, Shipped = 2, Delivered = 3, Cancelled = 4, Rejected = 5
}
