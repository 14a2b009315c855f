/*
 * Immutable value records for send outcomes and addressed outbound messages.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// Credits defaults to zero when omitted.
/// </summary>
public readonly record struct NotificationSendResult(bool Success, string? ProviderMessageId, string? Error, int Credits = 0);

public readonly record struct OutboundMessage(string To, string Subject, string Body);
