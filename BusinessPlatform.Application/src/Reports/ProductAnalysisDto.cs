/*
 * Carries one product's complete analysis as an immutable positional record. It holds catalog
 * attributes, stock-movement quantities, sales and profit totals, first and last sale dates, and
 * nested lists for monthly points, variants, combo links, top buyers, insights and a demand
 * forecast.
 */
using BusinessPlatform.Application.Catalog;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Record equality compares every field. The list fields compare with their own Equals, so
/// equal-looking arrays or List&lt;T&gt; instances that are different objects make two records
/// unequal.
/// </summary>
public sealed record ProductAnalysisDto(
    Guid ProductId, string Product, string Sku, string Category, string Brand, string Unit,
    decimal SalePrice, decimal ReorderLevel, bool HasVariants, bool IsCombo, bool IsService, string? ImageUrl,
    decimal OpeningQty, decimal PurchasedQty, decimal PurchaseReturnQty, decimal SoldQty,
    decimal SalesReturnQty, decimal AdjustmentQty, decimal StockQty, decimal StockValue,
    decimal Revenue, decimal Cogs, decimal Profit, decimal MarginPct, int Bills,
    DateOnly? FirstSold, DateOnly? LastSold,
    IReadOnlyList<ProductMonthPoint> Monthly,
    IReadOnlyList<ProductVariantAnalysisRow> Variants,
    IReadOnlyList<ProductComboUsageRow> UsedInCombos,
    IReadOnlyList<ProductComboUsageRow> ComboComponents,
    IReadOnlyList<ProductTopBuyerRow> TopBuyers,
    ProductDemandForecast Forecast,
    IReadOnlyList<ProductAnalysisInsight> Insights,
    // Optional tail fields (default null / 0) so existing constructions keep working.
    string? Location = null, string? SecondaryUnit = null, decimal SecondaryUnitFactor = 0,
    IReadOnlyList<PackUnitDto>? PackUnits = null);
