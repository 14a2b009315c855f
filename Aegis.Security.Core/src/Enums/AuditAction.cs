/*
 * Lists audit event kinds, each with an explicit numeric value.
 */
namespace Aegis.Security.Core.Enums;

public enum AuditAction
{
    Login = 0,
    Logout = 1,
    LoginFailed = 2,
    PasswordChanged = 3,
    PasswordReset = 4,
    UserCreated = 5,
    UserUpdated = 6,
    UserDeleted = 7,
    UserLocked = 8,
    UserUnlocked = 9,
    RoleCreated = 10,
    RoleUpdated = 11,
    RoleDeleted = 12,
    RoleAssigned = 13,
    RoleRemoved = 14,
    PermissionGranted = 15,
    PermissionRevoked = 16,
    MenuCreated = 17,
    MenuUpdated = 18,
    MenuDeleted = 19,
    ExternalLoginLinked = 20,
    MfaEnabled = 21,
    MfaDisabled = 22,
    RouteSync = 23,
    /// <summary>
    /// Values are pinned to 0 through 23 plus 99 for Other, so stored numbers keep their meaning,
    /// and any new action needs an unused number rather than a position.
    /// </summary>
    Other = 99
}
