/*
 * Lists transfer states; Cancelled takes 9, leaving a gap after Received (2).
 */
namespace BusinessPlatform.Domain.Enums;

public enum TransferStatus
{
    Draft = 0,
    InTransit = 1,
    Received = 2,
    Cancelled = 9
}
