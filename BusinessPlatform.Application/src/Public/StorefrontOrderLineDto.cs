/*
 * Immutable value record for one storefront order line: product, quantity, rate, total, plus
 * optional variant and secondary-unit figures.
 */
namespace BusinessPlatform.Application.Public;

/// <summary>
/// Trailing members default to null, so callers may omit them; record equality compares every
/// member.
/// </summary>
public sealed record StorefrontOrderLineDto(
    Guid ProductId,
    string ProductName,
    decimal Qty,
    decimal Rate,
    decimal LineTotal,
    Guid? VariantId = null,
    string? VariantName = null,
    string? UnitSymbol = null,
    decimal? SecondaryQty = null,
    decimal? SecondaryRate = null,
    string? SecondaryUnitSymbol = null);
