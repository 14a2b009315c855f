/*
 * Request records for desktop activation, refresh and deactivation; activation sends the license
 * key and device details, while the others send a token instead.
 */
namespace BusinessPlatform.Application.Desktop;

public sealed record DesktopActivateRequest(
    string LicenseKey, string DeviceId, string FingerprintHash, string DeviceName,
    string AppVersion, string OsVersion, Guid? ReplaceActivationId = null, string? Platform = null);

public sealed record DesktopRefreshRequest(string Token, string? AppVersion = null);

public sealed record DesktopDeactivateRequest(string Token);
