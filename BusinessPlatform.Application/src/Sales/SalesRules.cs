namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Computes the percentage-based service charge the cashier adds on the bill.
/// Returns 0 when the rate or the bill is non-positive.
/// </summary>
public static class SalesRules
{
    public const string DefaultServiceChargeLabel = "সার্ভিস চার্জ";

    /// <summary>
    /// Upper bound for the service-charge percentage.
    /// </summary>
    public const decimal MaxServiceChargePercent = 30m;

    /// <summary>
    /// Rounds to 2 decimals AwayFromZero (Bangladesh retail expectation).
    /// </summary>
    public static decimal ServiceCharge(decimal percent, decimal billAfterDiscounts)
    {
        // A zero or negative rate or bill yields 0, so no negative charge can come out of this
        // method.
        if (percent <= 0 || billAfterDiscounts <= 0) return 0m;
        // The result is rounded away from zero at two decimals, e.g. 1000.50 × 5% = 50.025, which
        // becomes 50.03.
        return Math.Round(billAfterDiscounts * percent / 100m, 2, MidpointRounding.AwayFromZero);
    }
}
