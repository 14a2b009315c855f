/*
 * Immutable records that carry planning inputs: a dated history window with its totals, margin and
 * expense figures each paired with a source string, a cost gap summary with per-product rows, and
 * lists of expense and recurring items.
 */
using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Planning;

/// <summary>
/// Record equality compares the list members by reference, so two instances with equal contents but
/// separate lists are not equal.
/// </summary>
public sealed record PlanBasisDto(
    DateOnly HistoryFrom,
    DateOnly HistoryTo,
    int HistoryMonths,
    decimal HistorySales,
    decimal HistoryGrossProfit,
    decimal? BooksMarginPercent,
    decimal MarginPercent,
    string MarginSource,
    decimal BooksMonthlyExpenses,
    decimal MonthlyExpenses,
    string ExpenseSource,
    decimal MonthlyOtherIncome,
    string DayWeights,
    decimal AutoMonthlyExpenses,
    decimal ExpenseFloor,
    decimal VariableCostPercent,
    decimal AvgMonthlySales,
    decimal AvgMonthlyNetProfit,
    decimal HistoryGoodsCost,
    PlanCostGapDto CostGap,
    IReadOnlyList<PlanExpenseLineDto> ExpenseLines,
    IReadOnlyList<PlanRecurringDto> Recurring,
    decimal RecurringPending);

public sealed record PlanCostGapDto(
    decimal UncostedSales,
    decimal FilledCost,
    decimal NoPriceSales,
    int NoPriceCount,
    IReadOnlyList<PlanCostGapItemDto> Items);

/// <summary>
/// One product row within the cost gap, identified by ProductId.
/// </summary>
public sealed record PlanCostGapItemDto(Guid ProductId, string Name, decimal Sales);
