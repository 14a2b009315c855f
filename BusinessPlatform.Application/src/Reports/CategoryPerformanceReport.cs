using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row of the Category Performance report — net flow per item category over a period.
/// Sale and Credit bills add; Sale Return and Credit Note bills subtract — so a category that
/// is mostly returned nets out down here (or negative) instead of hiding behind the gross sales.
/// </summary>
public sealed record CategoryPerformanceRow(
    Guid CategoryId,
    string Category,
    decimal QtySold,
    decimal Revenue,
    decimal Cogs,
    decimal Profit,
    decimal MarginPct,
    decimal RevenueSharePct,
    int Bills,
    int Products,
    // Inventory side — what's currently sitting in this category (cost)
    decimal StockValue,
    decimal StockSharePct);

/// <summary>
/// Header for the Category Performance report, spanning From through To. The totals sum the same
/// netted figures as the rows, so returns and credit notes reduce them too. TotalStockValue is
/// current inventory at cost rather than flow within the period, which is why it can be nonzero
/// when nothing sold.
/// </summary>
public sealed record CategoryPerformanceReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<CategoryPerformanceRow> Rows,
    decimal TotalQty,
    decimal TotalRevenue,
    decimal TotalCogs,
    decimal TotalProfit,
    decimal TotalStockValue);


/// <summary>One row of the Branch Performance report — net flow per business unit over a period.</summary>
public sealed record BranchPerformanceRow(
    Guid BranchId,
    string Branch,
    string? Code,
    bool IsDefault,
    int Bills,
    decimal Revenue,
    decimal Returns,
    decimal Cogs,
    decimal Profit,
    decimal MarginPct,
    decimal Expenses,
    decimal NetProfit,
    decimal AvgBill,
    decimal RevenueSharePct,
    decimal OtherIncome = 0m);   // capital injected, sale of assets, owner investment
