using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>
/// Billing-cycle arithmetic, one place.
/// </summary>
public static class BillingCycles
{
    /// <summary>The billing cycles, in display order.</summary>
    public static readonly IReadOnlyList<BillingCycle> All =
    [
        BillingCycle.Monthly, BillingCycle.Quarterly, BillingCycle.HalfYearly, BillingCycle.Yearly,
    ];

    /// <summary>
    /// The most months a promotional bonus can add to one payment's covered span.
    /// </summary>
    public const int MaxBonusMonths = 12;

    /// <summary>Whole months a cycle covers, before any bonus.</summary>
    public static int Months(BillingCycle cycle) => cycle switch
    {
        BillingCycle.Monthly => 1,
        BillingCycle.Quarterly => 3,
        BillingCycle.HalfYearly => 6,
        BillingCycle.Yearly => MaxBonusMonths,
        _ => throw new ArgumentOutOfRangeException(nameof(cycle), cycle, "Unknown billing cycle."),
    };

    /// <summary>The whole days a cycle is nominally billed for. A month counts as 30 days and a year as 365.</summary>
    public static int NominalDays(BillingCycle cycle) =>
        cycle == BillingCycle.Yearly ? 365 : Months(cycle) * 30;

    /// <summary>The list price for a cycle, or zero when this plan does not offer it.</summary>
    public static decimal PriceOf(Plan plan, BillingCycle cycle) =>
        cycle switch
        {
            BillingCycle.Monthly => plan.PriceMonthly,
            BillingCycle.Quarterly => plan.PriceQuarterly,
            BillingCycle.HalfYearly => plan.PriceHalfYearly,
            BillingCycle.Yearly => plan.PriceYearly,
            _ => 0m,
        };

    /// <summary>True when the plan sells this cycle. Monthly is always offered; any other cycle needs a price above zero.</summary>
    public static bool IsOffered(Plan plan, BillingCycle cycle) =>
        Enum.IsDefined(cycle) && (cycle == BillingCycle.Monthly || PriceOf(plan, cycle) > 0m);

    /// <summary>Bonus months a payment on this cycle covers. Monthly has none.</summary>
    public static int BonusMonths(Plan plan, BillingCycle cycle)
    {
        // Monthly, and any value not listed here, gets no bonus.
        var raw = cycle switch
        {
            BillingCycle.Quarterly => plan.BonusMonthsQuarterly,
            BillingCycle.HalfYearly => plan.BonusMonthsHalfYearly,
            BillingCycle.Yearly => plan.BonusMonthsYearly,
            _ => 0,
        };
        // A misconfigured plan value is clamped to 0..12. For example, 20 becomes 12 and -1
        // becomes 0.
        return Math.Clamp(raw, 0, MaxBonusMonths);
    }

    /// <summary>Calendar months a paid term covers, bonus included.</summary>
    public static int CoveredMonths(BillingCycle cycle, int bonusMonths) =>
        Months(cycle) + Math.Max(0, bonusMonths);

    /// <summary>Whole days a paid term covers, bonus included.</summary>
    public static int CoveredDays(BillingCycle cycle, int bonusMonths) =>
        NominalDays(cycle) + Math.Max(0, bonusMonths) * 30;

    /// <summary>
    /// The date a term ends at, in calendar months. Clamps rather than overflowing,
    /// so 31st January + one month is 28/29 February and not a thrown exception.
    /// </summary>
    public static DateTimeOffset PeriodEnd(DateTimeOffset anchor, BillingCycle cycle, int bonusMonths = 0) =>
        anchor.AddMonths(CoveredMonths(cycle, bonusMonths));

    /// <summary>
    /// What one covered month of a paid invoice is worth, with the discount and bonus folded in.
    /// </summary>
    public static decimal MonthlyValue(Plan plan, BillingCycle cycle, decimal discount, int bonusMonths = 0) =>
        decimal.Round(Math.Max(0m, PriceOf(plan, cycle) - discount) / CoveredMonths(cycle, bonusMonths), 2);

    /// <summary>
    /// Display text only. An undefined value falls back to its enum name instead of throwing.
    /// </summary>
    public static string Label(BillingCycle cycle) => cycle switch
    {
        BillingCycle.Monthly => "Monthly",
        BillingCycle.Quarterly => "3 months",
        BillingCycle.HalfYearly => "6 months",
        BillingCycle.Yearly => "Yearly",
        _ => cycle.ToString(),
    };
}
