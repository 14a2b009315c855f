/*
 * Holds one van trip line's product, optional variant, quantity and optional serials.
 */
namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Serials defaults to null when omitted.
/// </summary>
public sealed record VanTripLineInput(Guid ProductId, Guid? VariantId, decimal QtyBase, IReadOnlyList<string>? Serials = null);
