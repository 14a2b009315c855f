/*
 * Defines two immutable record shapes for reading back notifications; both carry channel, kind,
 * address, text and status, with no behaviour of their own.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>A member's notification/message history.</summary>
public sealed record PartyMessageDto(
    Guid Id,
    NotificationChannel Channel,
    NotificationKind Kind,
    string ToAddress,
    string Subject,
    string Body,
    NotificationStatus Status,
    string? ErrorMessage,
    string? AttachmentName,
    int Credits,
    DateTimeOffset CreatedAtUtc,
    string? SentBy,
    bool Automatic);

/// <summary>
/// PartyId, ProviderMessageId and SentAtUtc may be null, so a log entry can lack a member, a
/// provider reference or a send time.
/// </summary>
public sealed record NotificationLogDto(Guid Id, NotificationChannel Channel, NotificationKind Kind, Guid? PartyId,
    string ToAddress, string Subject, string Body, NotificationStatus Status, string? ProviderMessageId, DateTimeOffset? SentAtUtc);
