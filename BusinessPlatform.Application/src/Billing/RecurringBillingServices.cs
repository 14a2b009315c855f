using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Billing;

/// <summary>
/// Per-run counts for a recurring-billing pass (scheduled or a member's
/// manual "yukarıdan kes").
/// </summary>
public sealed record RecurringRunResult(int PlansBilled, int InvoicesCreated,
                                        int Failed = 0);

/// <summary>
/// One row per recurring plan for a member's due list. DaysUntil counts days to NextRunDate;
/// Overdue flags a past date. RemindedToday mirrors whether today's SMS reminder already went out.
/// </summary>
public sealed record MemberDueRow(
    Guid PlanId, string Number, Guid PartyId, string PartyName,
    string? Phone, string? ProductName, decimal Amount,
    DateOnly NextRunDate, int DaysUntil, bool Overdue, RecurringStatus Status,
    bool RemindedToday);

/// <param name="Sent">A real SMS went out this call.</param>
/// <param name="AlreadySentToday">Re-pressed tap — credit left untouched.</param>
/// <param name="Credits">The tenant's SMS credit balance after the call.</param>
public sealed record MemberReminderResult(bool Sent, bool AlreadySentToday,
                                          int Credits);
