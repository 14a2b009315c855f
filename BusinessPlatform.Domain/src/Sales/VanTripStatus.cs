/*
 * Lists van trip states; Cancelled takes 9, leaving a gap after Settled (1).
 */
namespace BusinessPlatform.Domain.Sales;

public enum VanTripStatus
{
    Open = 0,
    Settled = 1,
    Cancelled = 9
}
