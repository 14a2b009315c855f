/*
 * Lists storage lot states: open, closed or cancelled, numbered 0 to 2.
 */
namespace BusinessPlatform.Domain.Storage;

public enum StorageLotStatus
{
    Open = 0,
    Closed = 1,
    Cancelled = 2
}
