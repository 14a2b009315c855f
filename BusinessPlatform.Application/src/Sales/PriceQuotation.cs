using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One priced line of a quotation: the product, the variant where it has one, the
/// unit it is sold by, the quantity in that unit, the rate per that unit, and a
/// discount percentage.
/// </summary>
public sealed record QuotationLineInputDto(
    Guid ProductId, Guid? VariantId, Guid UnitId, decimal Qty, decimal Rate, decimal DiscountPercent = 0m);

/// <summary>A charge or adjustment added to the quoted value, with its label.</summary>
public sealed record QuotationChargeInput(string Label, decimal Amount);
