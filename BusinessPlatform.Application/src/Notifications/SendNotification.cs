using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>Sends a notification on a channel.</summary>
public sealed record SendNotification(
    NotificationChannel Channel,
    Guid? PartyId,
    Guid? TemplateId,
    string ToAddress,
    string Subject,
    string Body,
    IReadOnlyDictionary<string, string>? Tokens = null);
