/*
 * Read-side records: one checkout attempt's full details, and aggregate figures over recent
 * checkout attempts.
 */
using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

public sealed record CheckoutAttemptDto(Guid Id, string Kind, Guid? UserId, string Phone, string Email,
    string FullName, string Product, string PlanName, string BillingCycle, decimal Value, string CurrencyCode,
    DateTimeOffset StartedAtUtc, DateTimeOffset LastSeenAtUtc, int Visits,
    CheckoutAttemptStatus Status, DateTimeOffset? ContactedAtUtc, string Note, string Outcome);
/// <summary>
/// Counts are int, while the abandoned value is decimal, matching Value in CheckoutAttemptDto.
/// </summary>
public sealed record CheckoutStatsDto(int Abandoned7d, int Abandoned30d, decimal AbandonedValue30d,
    int Recovered30d, int Started30d);
