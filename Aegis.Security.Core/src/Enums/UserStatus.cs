/*
 * User account states with explicit numbers, so stored values stay stable.
 */
namespace Aegis.Security.Core.Enums;

public enum UserStatus
{
    Active = 0,
    Suspended = 1,
    Deleted = 2,
    PendingConfirmation = 3,
    Locked = 4
}
