/*
 * Immutable record giving a period start date, four integer counts and a decimal revenue.
 */
using System;

namespace BusinessPlatform.Application.Subscriptions
{
    public sealed record PlatformTrendPointDto(
        DateOnly PeriodStart,
        int Signups,
        int ShopsOpened,
        int NewPaying,
        int Payments,
        decimal Revenue);
}
