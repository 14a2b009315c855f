namespace BusinessPlatform.Application.Reports;

// Sales forecasting + product analytics DTOs.

/// <summary>Monthly sales point for the forecast chart (qty + revenue).</summary>
public sealed record ProductMonthPoint(string Month, decimal Qty, decimal Revenue);

/// <summary>Product stock row with variant-level data.</summary>
public sealed record ProductVariantAnalysisRow(
    Guid? VariantId, string VariantName, string Sku,
    decimal QtySold, decimal Revenue, decimal StockQty,
    decimal Price = 0m, decimal? Mrp = null, bool IsActive = true);

/// <summary>Combo usage for a component product.</summary>
public sealed record ProductComboUsageRow(Guid ComboProductId, string ComboName, decimal QtyPerCombo);

/// <summary>Party that bought most of this product.</summary>
public sealed record ProductTopBuyerRow(Guid PartyId, string Party, decimal Qty, decimal Amount);

/// <summary>Demand forecast for one product.</summary>
public sealed record ProductDemandForecast(
    decimal NextMonthQty, int CoverDays,
    decimal SuggestedOrderQty, string Basis, double Accuracy);
