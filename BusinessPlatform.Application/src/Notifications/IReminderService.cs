using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Notifications;

/// <summary>Per-account customer-payment reminders — scheduling, listing and deleting.</summary>
public interface IReminderService
{
    /// <summary>The reminder list, newest first.</summary>
    Task<IReadOnlyList<ReminderDto>> ListAsync(CancellationToken ct);

    /// <summary>Reminders scoped to one party (e.g. that party's transaction-history UI), newest first — a focused
    /// fetch with squarely defined semantics.</summary>
    Task<IReadOnlyList<ReminderDto>> ListForPartyAsync(Guid partyId, CancellationToken ct);

    /// <summary>Schedule a reminder. <see cref="CreateReminder.ActionNote"/> is only meaningful for
    /// <see cref="BusinessPlatform.Domain.Enums.ReminderKind.ClearWarning"/> and
    /// <see cref="BusinessPlatform.Domain.Enums.ReminderKind.TrackOrder"/>.</summary>
    Task<Result<ReminderDto>> CreateAsync(CreateReminder input, CancellationToken ct);

    /// <summary>Operator-only: delete a reminder. A plain today-date check: a reminder dated in the past is
    /// frozen and can't be deleted (a delete is DateOnly-level by nature, so widening it to timestampable authority
    /// recognition can't be bypassed today — a tomorrow-dated reminder is still deletable before then).</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
