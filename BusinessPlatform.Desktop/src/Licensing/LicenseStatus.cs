/*
 * Possible results of checking this computer's license.
 */
namespace BusinessPlatform.Desktop.Licensing;

public enum LicenseStatus
{
    Missing,
    Valid,
    Invalid,
    WrongDevice,
    Expired,
    Blocked,
}
