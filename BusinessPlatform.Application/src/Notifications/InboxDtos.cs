using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>A single inbox item.</summary>
public sealed record UserNotificationDto(
    Guid               Id,
    UserNoticeType     Type,
    string             Title,
    string             Body,
    string             LinkUrl,
    bool               IsRead,
    DateTimeOffset     CreatedAtUtc);

/// <summary>A page of inbox items plus the overall unread count.</summary>
public sealed record InboxPageDto(
    IReadOnlyList<UserNotificationDto> Items,
    int   UnreadCount,
    bool  HasMore);

/// <summary>Body for claiming a desktop device.</summary>
public sealed record SaveDesktopDevice(
    string DeviceId,
    string Name,
    string? AppVersion);

/// <summary>A registered push device.</summary>
public sealed record PushDeviceDto(
    string         Kind,
    string         Label,
    DateTimeOffset LastSeenAtUtc);

/// <summary>The outcome of a single test push for one device.</summary>
public sealed record PushDeviceResult(
    string Kind,
    string Label,
    bool   Ok,
    string Detail);

/// <summary>One result per device.</summary>
public sealed record TestNotificationResult(
    IReadOnlyList<PushDeviceResult> Devices);

/// <summary>Body for registering a browser push subscription. The keys come
/// from the standard browser PushSubscription object.</summary>
public sealed record SavePushSubscription(
    string  Endpoint,
    string  P256dh,
    string  Auth,
    string? UserAgent);
