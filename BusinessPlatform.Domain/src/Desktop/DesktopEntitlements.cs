/*
 * Lists the entitlement codes a desktop licence can carry, with a cloud subset that LifetimeCloud
 * uses.
 */
namespace BusinessPlatform.Domain.Desktop;

public static class DesktopEntitlements
{
    public const string LocalUse = "localUse";
    public const string CloudSync = "cloudSync";
    public const string CloudBackup = "cloudBackup";
    public const string MultiDevice = "multiDevice";
    public const string RemoteAccess = "remoteAccess";

    /// <summary>
    /// Holds all five codes, in declaration order.
    /// </summary>
    public static readonly string[] All = [LocalUse, CloudSync, CloudBackup, MultiDevice, RemoteAccess];

    /// <summary>
    /// Holds three of the five codes and leaves out LocalUse and MultiDevice.
    /// </summary>
    public static readonly string[] CloudServices = [CloudSync, CloudBackup, RemoteAccess];
}
