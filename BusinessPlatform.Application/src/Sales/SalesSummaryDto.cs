/*
 * Aggregated sales count and money totals; returns and sold-for-others totals default to zero.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record SalesSummaryDto(int Count, decimal Revenue, decimal Outstanding,
 decimal ReturnsTotal = 0m, decimal SoldForOthers = 0m);
