/*
 * Describes a recipe as a product, optional variant and base quantity with a list of component
 * lines.
 */
namespace BusinessPlatform.Application.Inventory;
public sealed record ProductionRecipeLine(
    Guid ProductId, string Product, Guid? VariantId, string? VariantName,
    string Unit, decimal QtyBase);
public sealed record ProductionRecipeDto(
    Guid ProductId, Guid? VariantId, decimal QtyBase, string? FromNumber,
    IReadOnlyList<ProductionRecipeLine> Lines);
