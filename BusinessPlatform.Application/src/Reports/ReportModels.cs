/*
 * Immutable records carry report data: rows of item prices, cashbook entries bounded by a date
 * range with income and expense totals, and loyalty point entries.
 */
namespace BusinessPlatform.Application.Reports;

/// <summary>
/// VariantId and VariantName default to null, so a row can describe a product without a variant.
/// </summary>
public sealed record ItemListRow(
    Guid ProductId, string Product, string? Sku,
    decimal SalePrice, decimal WholesalePrice, decimal MrpPrice, decimal CostPrice,
    Guid? VariantId = null, string? VariantName = null);

public sealed record ItemListReport(IReadOnlyList<ItemListRow> Rows);

public sealed record CashbookRow(Guid Id, DateOnly Date, string Number, string Kind, string Category, string? Party, decimal Amount);

public sealed record CashbookReport(DateOnly From, DateOnly To, IReadOnlyList<CashbookRow> Rows, decimal TotalIncome, decimal TotalExpense);

public sealed record LoyaltyRow(DateOnly Date, string Party, string Kind, int Points, decimal Value, string? Reference);
