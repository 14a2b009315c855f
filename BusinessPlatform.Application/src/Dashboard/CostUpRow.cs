namespace BusinessPlatform.Application.Dashboard;

/// <summary>One product whose latest receipt repriced cost against its sale price.</summary>
public sealed record CostUpRow(
    Guid ProductId,
    Guid? VariantId,
    string Name,
    decimal OldCost,
    decimal NewCost,
    decimal SalePrice,
    DateOnly BoughtOn,
    decimal OldMarginPct,
    decimal NewMarginPct);
