using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>One queued or sent outreach message in the history list. TemplateName is filled from the catalog after the query.</summary>
public sealed record OutreachLogRowDto(
    Guid Id, Guid RecipientUserId, string ToEmail, string ToName, string BusinessName,
    string TemplateKey, string? TemplateName, string Segment, string Subject,
    OutreachStatus Status, string? Error, DateTimeOffset CreatedAtUtc, DateTimeOffset? SentAtUtc,
    OutreachChannel Channel, string? ToPhone);

/// <summary>Outreach counts over the last 30 days, and whether e-mail sending is set up.</summary>
public sealed record OutreachStatsDto(int Queued, int SentToday, int Sent30, int Failed, bool EmailConfigured);

/// <summary>One recently active user on the welcome waiting list; ContactedByUser says whether a welcome already went out.</summary>
public sealed record WelcomeQueueRowDto(
    Guid UserId, string? FullName, string? Email, string? Phone,
    string? JourneyStage, string? NextStepTitle, string? Source,
    bool HasPassword, bool EmailVerified, bool PhoneVerified, bool HasMfa, bool EmailTrusted,
    string? Locale, DateTimeOffset? LastSeenUtc, DateTimeOffset? LastWebLoginUtc,
    DateTimeOffset? LastMobileLoginUtc, DateTimeOffset? LastPushSentUtc,
    int OpenTasks, int OpenRequests, int BlockedRequests, int GapCount,
    bool ContactedByUser, OutreachChannel? ContactedVia, DateTimeOffset? ContactedAtUtc);
