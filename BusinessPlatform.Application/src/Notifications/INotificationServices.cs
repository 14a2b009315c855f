namespace BusinessPlatform.Application.Notifications;

/// <summary>An announcement plus its fan-out counts, for the admin page.</summary>
public sealed record AnnouncementSummaryDto(Guid Id, string? Title, string Body, string? LinkUrl, string Audience,
    Guid SentByUserId, DateTimeOffset SentAtUtc, int Recipients, int ReadCount);

/// <summary>The installation's due-reminder rule + where it last stopped, for the admin form.</summary>
public sealed record DueReminderRuleDto(
    bool Enabled, int EveryDays, decimal MinDue, int MaxSends, int SendHour,
    string Language, string? Body, string? DefaultBody, bool HasDueLink,
    DateOnly? LastRunOn, int LastRunSent, int LastRunCredits, string? LastRunError);

/// <summary>Save request for the rule.</summary>
public sealed record SaveDueReminderRule(
    bool Enabled, int EveryDays, decimal MinDue, int MaxSends, int SendHour, string Language, string? Body);

/// <summary>Dry run of who and how much a cycle would send, with a sample body.</summary>
public sealed record DueReminderPreviewDto(int Eligible, int Credits, string Sample, int SampleSegments, decimal TotalDue);
