using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// One acquisition cohort row: a calendar month in which owners made their
/// first plan payment, and what became of them.
/// </summary>
/// <param name="Payers">Owners whose first plan payment fell in this month.</param>
/// <param name="Renewed">Owners who have since made another plan payment.</param>
/// <param name="Lapsed">Owners left without another paid subscription.</param>
/// <param name="InFirstTerm">Cohort members still inside their first paid period.</param>
/// <param name="FirstPayments">What the cohort paid on its first payments.</param>
public sealed record RetentionCohortDto(
    int Year,
    int Month,
    int Payers,
    int Renewed,
    int Lapsed,
    int InFirstTerm,
    decimal FirstPayments);

/// <summary>
/// A single owner who was paying and is no longer.
/// </summary>
/// <param name="FirstPayment">What the owner originally paid.</param>
/// <param name="FirstPaidAtUtc">When the owner's first plan payment cleared.</param>
/// <param name="EndedAtUtc">When the paid period ran to its end.</param>
/// <param name="LastActiveAtUtc">Their most recent activity, or null if there was none.</param>
public sealed record LapsedAccountDto(
    Guid OwnerUserId,
    string Name,
    string Email,
    string Phone,
    string PlanName,
    BillingCycle BillingCycle,
    decimal FirstPayment,
    DateTimeOffset FirstPaidAtUtc,
    DateTimeOffset? EndedAtUtc,
    DateTimeOffset? LastActiveAtUtc);

/// <summary>
/// Subscriber retention and churn for the whole platform.
/// </summary>
public sealed record PlatformRetentionDto(
    string CurrencyCode,
    int Months,
    int Payers,
    int Renewed,
    int Lapsed,
    int InFirstTerm,
    decimal ContinueRatePct,
    int MonthlyPayers,
    int MonthlyRenewed,
    int MonthlyLapsed,
    decimal MonthlyContinueRatePct,
    IReadOnlyList<RetentionCohortDto> Cohorts,
    IReadOnlyList<LapsedAccountDto> LapsedAccounts);
