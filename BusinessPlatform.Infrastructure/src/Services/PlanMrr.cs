using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Which recurring-revenue groups count as paid on the platform overview.
/// </summary>
internal static class PlanMrr
{
    /// <summary>
    /// A group of live subscriptions on one plan and cycle is paid when it recognises revenue:
    /// complimentary and free operator grants record a zero MRR, so they are left out.
    /// </summary>
    public static bool IsPaid(decimal mrr, BillingCycle cycle) => mrr > 0m;
}
