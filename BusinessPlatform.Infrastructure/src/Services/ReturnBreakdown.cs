/*
 * Splits a return's gross into goods, compensation and container value and works out the remaining
 * customer credit, rounding to cents and treating anything at or below half a cent as zero.
 */
namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// How a return's gross splits into goods, compensation and container value.
/// </summary>
internal static class ReturnBreakdown
{
    private const decimal Cent = 0.005m;

    public static (decimal Value, decimal Cans) Containers(
        IEnumerable<(decimal Units, decimal Container)> lines)
    {
        var value = 0m;
        var cans = 0m;
        foreach (var (units, container) in lines)
        {
            if (units <= 0) continue;
            value += units * container;
            cans += units;
        }
        return (Round(value), cans);
    }

    /// <summary>
    /// Falls back to gross minus container buy-back only when goodsTotal is effectively zero yet
    /// the lines carry goods value: 12.00 gross with 2.00 buy-back gives 10.00.
    /// </summary>
    public static decimal Goods(decimal grandTotal, decimal goodsTotal,
        decimal containerBuyBack, decimal goodsValueOnLines) =>
        goodsTotal > Cent || goodsValueOnLines <= Cent
            ? goodsTotal
            : Round(grandTotal - containerBuyBack);

    public static decimal Compensation(decimal grandTotal, decimal goodsTotal, decimal containerBuyBack)
    {
        var shortage = Round(grandTotal - goodsTotal - containerBuyBack);
        // Any shortfall at or below half a cent, negatives included, becomes 0.
        return shortage <= Cent ? 0m : shortage;
    }

    public static decimal? CustomerCredit(decimal grandTotal, decimal? creditNote,
        decimal? cashRefunded, decimal? rewardRestored)
    {
        // Null only when no settlement amount is known at all.
        if (cashRefunded is null && creditNote is null && rewardRestored is null)
            return null;
        var credit = Round(grandTotal - (creditNote ?? 0m) - (cashRefunded ?? 0m) - (rewardRestored ?? 0m));
        return credit > Cent ? credit : 0m;
    }

    private static decimal Round(decimal n) => Math.Round(n, 2, MidpointRounding.AwayFromZero);
}
