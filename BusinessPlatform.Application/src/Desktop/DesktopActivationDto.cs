namespace BusinessPlatform.Application.Desktop;

/// <summary>An activation record (the device that activated a lifetime key).</summary>
public sealed record DesktopActivationDto(
    Guid Id,
    string DeviceName,
    string DeviceId,
    string? AppVersion,
    string? OsVersion,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset? DeactivatedAtUtc,
    string? DeactivationReason,
    string Platform = "windows",
    string? SeriesCode = null);
