namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// A pending every-business reminder row the processor owes a run.
/// </summary>
public sealed record DueReminderQueueRow(
    Guid BusinessId,
    string BusinessName,
    Guid OwnerUserId,
    bool Enabled,
    int SendHour,
    DateOnly? LastRunOn,
    int LastRunSent,
    int LastRunCredits,
    string? LastRunError,
    DateTimeOffset? NextRunAtUtc,
    int CreditsLeft);

/// <summary>
/// A shop campaign queued for sending.
/// </summary>
public sealed record ShopCampaignQueueRow(
    Guid Id,
    Guid BusinessId,
    string BusinessName,
    string Name,
    bool Failed,
    DateTimeOffset? ScheduledAtUtc);

/// <summary>
/// A platform campaign queued for sending.
/// </summary>
public sealed record PlatformCampaignQueueRow(
    Guid Id,
    string Name,
    bool Sending,
    DateTimeOffset ScheduledAtUtc,
    int RecipientCount,
    int Waiting);
