using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Planning;

/// <summary>
/// Monthly gross-profit target (income − cost) per branch, manual entry.
/// </summary>
public class ProfitTarget : TenantEntity
{
    /// <summary>Null = the whole tenant in one sheet; otherwise one branch.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>Per branch per MONTH (normalized to the 1st) — one target at a time.</summary>
    public DateOnly Month { get; set; }

    /// <summary>The profit goal.</summary>
    public decimal TargetProfit { get; set; }
    /// <summary>Optional month-end expense estimate.</summary>
    public decimal? ExpenseEstimate { get; set; }
    /// <summary>Optional margin % hint; the projection prefers the real period margin.</summary>
    public decimal? MarginPercent { get; set; }
    /// <summary>Comma-separated closed-day dates.</summary>
    public string? ClosedDays { get; set; }
    /// <summary>Comma-separated weekly off-day names.</summary>
    public string? WeeklyOff { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Writes a saved target's figures. Closed days are stored as comma-separated day numbers
    /// ("1,15,26"); none stores null.
    /// </summary>
    public void Apply(decimal targetProfit, decimal? marginPercent, decimal? expenseEstimate,
        IEnumerable<int> closedDays, string? note)
    {
        TargetProfit = targetProfit;
        MarginPercent = marginPercent;
        ExpenseEstimate = expenseEstimate;
        var days = string.Join(",", closedDays.Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        ClosedDays = days.Length == 0 ? null : days;
        Note = note;
    }
}
