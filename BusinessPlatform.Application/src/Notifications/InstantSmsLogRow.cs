using BusinessPlatform.Domain.Notifications;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// One entry of the instant-SMS log. It carries the subscriber's display
/// string (<c>PartyName</c>), which is the human-readable column shown next
/// to the destination phone.
/// </summary>
public sealed record InstantSmsLogRow(
    Guid Id,
    InstantSmsEvent Event,
    string? PartyName,
    string ToAddress,
    string Body,
    InstantSmsStatus Status,
    int Credits,
    string? Error,
    DateTimeOffset CreatedAtUtc);
