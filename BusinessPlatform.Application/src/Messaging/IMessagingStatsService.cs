namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Read-only, cross-tenant overview of every notification: who is due to be
/// sent soon, what has fallen behind and when it sent, and a daily history.
/// </summary>
public interface IMessagingStatsService
{
    /// <summary>The current snapshot; every count in it agrees with the same
    /// instant.</summary>
    Task<MessagingStatsDto> GetAsync(CancellationToken ct);

    /// <summary>Every notification created that day across ALL tenants,
    /// unfiltered by sent state. Caller-supplied dates only — no clock read.</summary>
    Task<MessageDayDto> GetDayAsync(DateOnly date, CancellationToken ct);
}
