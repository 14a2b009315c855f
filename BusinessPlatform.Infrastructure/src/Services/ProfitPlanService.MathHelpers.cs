/*
 * Shared helpers for the profit-plan maths. A day ledger record holds one day's figures. A cost
 * gap record rounds its totals into a transfer object. Stored closed-day text is parsed into a set
 * of day numbers, with invalid or out-of-range entries dropped. A target entity is mapped into its
 * transfer object. The rest format month keys, pick the earlier or later of two dates, and work
 * out how many days stock lasts at a daily rate.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Planning;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProfitPlanService : IProfitPlanService
{
    // ---- small helpers reused by the goal + calculator maths ------------
    private sealed record DayLedger(
        DateOnly Date, decimal Sales, decimal Cogs, decimal OtherIncome,
        decimal FixedExpenses, decimal VariableExpenses, decimal OneOff = 0);

    private sealed record CostGap(
        decimal UncostedSales, decimal FilledCost, decimal NoPriceSales,
        List<PlanCostGapItemDto> NoPrice, int NoPriceCount)
    {
        /// <summary>
        /// The zero gap: no uncosted, filled or unpriced amounts and an empty item list.
        /// </summary>
        public static readonly CostGap None = new(0m, 0m, 0m, new(), 0);

        /// <summary>
        /// Money totals are rounded to whole units, with halves going away from zero, so 12.5
        /// becomes 13 and -12.5 becomes -13. The count and the item list pass through unchanged.
        /// </summary>
        public PlanCostGapDto ToDto() => new(
            Math.Round(UncostedSales, 0, MidpointRounding.AwayFromZero),
            Math.Round(FilledCost, 0, MidpointRounding.AwayFromZero),
            Math.Round(NoPriceSales, 0, MidpointRounding.AwayFromZero),
            NoPriceCount,
            NoPrice);
    }

    // "1,15,26" -> {1, 15, 26}. Tolerant of garbage entries - this is a display set,
    // not data that must round-trip strictly.
    private static HashSet<int> ParseDays(string? stored, int daysInMonth) =>
        (stored ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
        .Where(n => n is >= 1 && n <= daysInMonth)
        .ToHashSet();

    /// <summary>
    /// The upper bound of 31 keeps any day from 1 to 31 whatever the month's length, so "31,3,x,0"
    /// gives [3, 31]. The timestamp falls back to the creation time when the target was never
    /// updated.
    /// </summary>
    private static ProfitTargetDto ToDto(ProfitTarget t) => new(
        MonthKey(t.Month), t.TargetProfit, t.ExpenseEstimate, t.MarginPercent,
        ParseDays(t.ClosedDays, 31)
            .OrderBy(d => d).ToList(),
        t.Note, t.UpdatedAtUtc ?? t.CreatedAtUtc);

    /// <summary>
    /// The invariant culture keeps the year-month key the same under any thread culture.
    /// </summary>
    private static string MonthKey(DateOnly d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

    /// <summary>Days the current stock lasts at <paramref name="perDay"/>.
    /// Null when there's no positive burn to divide by (nothing sold,
    /// nothing planned).</summary>
    internal static decimal? DaysCover(decimal stock, decimal perDay) =>
        perDay <= 0 ? null : Math.Round(Math.Max(0, stock) / perDay, 1);
}
