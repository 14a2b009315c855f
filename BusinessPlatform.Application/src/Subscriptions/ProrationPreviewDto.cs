/*
 * Immutable record describing a plan change: the current and new plan's identity, name, billing
 * cycle and price, plus a nullable period end, day count, credit, amount due, currency and two
 * flags.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions
{
    public sealed record ProrationPreviewDto(
        Guid CurrentPlanId,
        string CurrentPlanName,
        BillingCycle CurrentCycle,
        decimal CurrentPlanPrice,
        DateTimeOffset? CurrentPeriodEndUtc,
        int DaysRemaining,
        Guid NewPlanId,
        string NewPlanName,
        BillingCycle NewCycle,
        decimal NewPlanPrice,
        decimal Credit,
        decimal AmountDue,
        string CurrencyCode,
        bool IsUpgrade,
        bool IsSamePlan);
}
