/*
 * Carries one requested order line: product, quantity, optional variant and secondary-unit flag.
 */
namespace BusinessPlatform.Application.Public;

public sealed record PublicOrderLineInput(
    Guid ProductId,
    decimal Qty,
    Guid? VariantId = null,
    bool UseSecondary = false);
