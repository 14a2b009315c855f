/*
 * Holds the input for creating a sales quotation (party, dates, lines, optional charges, tax rate
 * and document discount) and two records describing a quotation line's amounts and a labelled
 * charge.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

public sealed record CreateQuotation

    (Guid? PartyId, DateOnly Date, DateOnly? ValidUntil, IReadOnlyList<QuotationLineInputDto> Lines,

     string? Notes = null, decimal? TaxRate = null, decimal DocumentDiscount = 0m,

     IReadOnlyList<QuotationChargeInput>? Charges = null,

     Guid? StorefrontOrderId = null, bool IsWholesale = false)

{

    /// <summary>
    /// Declaring this property replaces the compiler-generated one, so this initializer must copy
    /// the positional argument or the value stays false.
    /// </summary>
    public bool IsWholesale { get; init; } = IsWholesale;

}

public sealed record QuotationLineDto(Guid ProductId, string ProductName, Guid UnitId, decimal Qty,

    decimal Rate, decimal DiscountAmount, decimal TaxRate, decimal TaxAmount, decimal LineTotal,

    Guid? VariantId = null, decimal DiscountPercent = 0m, string UnitSymbol = "");

public sealed record QuotationChargeDto(string Label, decimal Amount);
