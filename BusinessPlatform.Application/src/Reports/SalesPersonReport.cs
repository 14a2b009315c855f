/*
 * Immutable records that carry a per-salesperson sales report for a From–To date window: one row
 * per employee with invoice and money figures and optional target and commission data, report-wide
 * totals and, optionally, the item lines of a self view.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

// EmployeeId null = unattributed.
public sealed record SalesPersonRow(
    Guid? EmployeeId,
    string Name,
    int Invoices,
    decimal Gross,
    decimal Returns,
    decimal Net,
    decimal Collected,
    decimal Due,
    decimal AverageBill,
    decimal Target = 0,
    decimal AchievedPercent = 0,
    decimal Commission = 0,
    SalesTargetPeriod? TargetPeriod = null);

// One line of a salesperson's self view — what they sold, in the same window.
public sealed record SalesPersonItemRow(Guid ProductId, string Product, string Sku, decimal Qty, decimal Revenue);

/// <summary>
/// Totals are passed in as given and are not computed from Rows; when IsSelfOnly and Items are left
/// out, they default to false and null.
/// </summary>
public sealed record SalesPersonReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<SalesPersonRow> Rows,
    decimal TotalNet,
    decimal TotalCollected,
    decimal TotalDue,
    decimal TotalCommission,
    bool IsSelfOnly = false,
    IReadOnlyList<SalesPersonItemRow>? Items = null);
