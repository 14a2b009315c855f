using BusinessPlatform.Domain.Enums;
using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row of the Party Summary Report — a party plus its activity and balances over
/// the report's [From, To] window.
/// </summary>
public sealed record PartySummaryRow(
    Guid PartyId, string Party, string? Phone, PartyKind Kind, bool IsActive,
    int SalesCount, decimal Sales, decimal SalesReturns,
    int PurchaseCount, decimal Purchases, decimal PurchaseReturns,
    decimal Received, decimal Paid, decimal Receivable, decimal Payable);

/// <summary>
/// Party Summary Report — one row per party over [From, To], optionally narrowed to
/// parties of the given Kind, with the sales, purchase, receipt, payment, receivable
/// and payable totals rolled up at the report level.
/// </summary>
public sealed record PartySummaryReport(
    DateOnly From,
    DateOnly To,
    PartyKind? Kind,
    IReadOnlyList<PartySummaryRow> Rows,
    decimal TotalSales,
    decimal TotalSalesReturns,
    decimal TotalPurchases,
    decimal TotalPurchaseReturns,
    decimal TotalReceived,
    decimal TotalPaid,
    decimal TotalReceivable,
    decimal TotalPayable);
