namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// UI contract for production-run output: one output line of a run.
/// </summary>
public sealed record ProductionOutputDto(
    Guid? Id,
    Guid ProductId,
    string Product,
    Guid? VariantId,
    string? VariantName,
    string Unit,
    decimal QtyBase,
    decimal? SharePercent,
    string? BatchNo,
    DateOnly? ExpiryDate,
    decimal UnitCost,
    decimal Value,
    decimal? YieldPercent);
