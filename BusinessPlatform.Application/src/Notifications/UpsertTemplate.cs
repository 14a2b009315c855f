/*
 * Template input and output records: the input has no Id, while the output carries one.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// IsActive defaults to true, and Subject may be null.
/// </summary>
public sealed record UpsertTemplate(
    string Name,
    NotificationChannel Channel,
    NotificationKind Kind,
    string? Subject,
    string Body,
    bool IsActive = true);

public sealed record TemplateDto(
    Guid Id,
    string Name,
    NotificationChannel Channel,
    NotificationKind Kind,
    string? Subject,
    string Body,
    bool IsActive);
