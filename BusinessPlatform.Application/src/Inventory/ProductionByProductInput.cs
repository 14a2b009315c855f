/*
 * Immutable record for one by-product input; its last three values default to null.
 */
namespace BusinessPlatform.Application.Inventory;

public sealed record ProductionByProductInput(
    Guid ProductId,
    Guid? VariantId,
    decimal QtyBase,
    decimal? SharePercent = null,
    string? BatchNo = null,
    DateOnly? ExpiryDate = null);
