/*
 * Computes sales commission from a mode, percent and target, and derives the net sales figures it
 * is based on; commission and achievement percentages are rounded to two decimals.
 */
namespace BusinessPlatform.Application.Hr;

using BusinessPlatform.Domain.Enums;

public static class SalesCommission
{
    /// <summary>
    /// OnAchievement pays on the whole achieved amount once the target is met, not just the excess;
    /// other modes pay nothing.
    /// </summary>
    public static decimal Earned(SalesCommissionMode mode, decimal percent, decimal target, decimal achieved)
        => percent <= 0 || achieved <= 0 ? 0m : mode switch
        {
            SalesCommissionMode.OnSales => Math.Round(achieved * percent / 100m, 2),
            SalesCommissionMode.OnAchievement when target > 0 && achieved >= target => Math.Round(achieved * percent / 100m, 2),
            _ => 0m,
        };
    /// <summary>
    /// Net invoice sales leave out tax and reimbursable amounts, e.g. grand total 1180, tax 180,
    /// reimbursable 0 gives 1000.
    /// </summary>
    public static decimal InvoiceSales(decimal grandTotal, decimal taxTotal, decimal reimbursableTotal = 0m) => grandTotal - taxTotal - reimbursableTotal;
    /// <summary>
    /// Uses the goods total when it is positive and otherwise falls back to the grand total, then
    /// subtracts tax.
    /// </summary>
    public static decimal ReturnSales(decimal grandTotal, decimal goodsTotal, decimal taxTotal) => (goodsTotal > 0 ? goodsTotal : grandTotal) - taxTotal;
    /// <summary>
    /// A non-positive target gives 0 rather than dividing by it, e.g. 750 achieved against 1000
    /// gives 75.00.
    /// </summary>
    public static decimal Percent(decimal target, decimal achieved) => target <= 0 ? 0m : Math.Round(achieved / target * 100m, 2);
}
public sealed record UpsertSalesTarget(Guid EmployeeId, SalesTargetPeriod Period, DateOnly StartDate, decimal TargetAmount, SalesCommissionMode CommissionMode = SalesCommissionMode.None, decimal CommissionPercent = 0m, bool IsActive = true, string? Note = null);
