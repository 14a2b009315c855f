using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>Cross-analysis of one party (a client or a supplier) over a date range.</summary>
public sealed record PartyOverview(Guid PartyId,
    string Party,
    int Kind,
    DateOnly From,
    DateOnly To,
    PartyOverviewTotals Totals,
    IReadOnlyList<PartyProductRow> ProductsBoughtFromUs,
    IReadOnlyList<PartyProductRow> ProductsSoldToUs,
    IReadOnlyList<PartyMonthRow> Months);

/// <summary>Headline totals and relationship stats for one party over the range.</summary>
public sealed record PartyOverviewTotals(decimal SalesTotal,
    decimal SalesReturns,
    decimal NetSold,
    decimal PurchasesTotal,
    decimal PurchaseReturns,
    decimal NetBought,
    decimal Received,
    decimal Paid,
    decimal Waived,
    decimal CurrentBalance,
    int InvoiceCount,
    decimal AverageBill,
    DateOnly? FirstDate,
    DateOnly? LastDate);

/// <summary>One product this party traded in: quantity and value over the range.</summary>
public sealed record PartyProductRow(Guid ProductId,
    Guid? VariantId,
    string Product,
    string? Variant,
    string Unit,
    decimal Qty,
    decimal Amount,
    DateOnly LastDate,
    decimal? Cost,
    decimal? Profit);
