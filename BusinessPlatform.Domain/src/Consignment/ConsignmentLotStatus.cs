/*
 * Lifecycle states of a consignment lot, with fixed numeric values.
 */
namespace BusinessPlatform.Domain.Consignment;
public enum ConsignmentLotStatus
{
    Open = 0,
    Settled = 1,
    Cancelled = 2
}
