/*
 * Immutable records carry a quotation in two shapes: a full detail with lines, totals and optional
 * charges, and a slim row for listings.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

public sealed record QuotationDto(
    Guid Id, string Number, Guid PartyId, string PartyName, DateOnly Date, DateOnly? ValidUntil,
    DocumentStatus Status, decimal SubTotal, decimal DiscountTotal, decimal TaxTotal, decimal GrandTotal,
    IReadOnlyList<QuotationLineDto> Lines, string? Notes = null,
    decimal ChargesTotal = 0m, IReadOnlyList<QuotationChargeDto>? Charges = null, decimal RoundOff = 0m)
{
    /// <summary>
    /// These init-only properties sit outside the constructor, so only an object initializer sets
    /// them; otherwise they stay null or false.
    /// </summary>
    public string? PartyPhone { get; init; }
    public string? PartyAddress { get; init; }
    public bool IsWholesale { get; init; }
}

public sealed record QuotationListItem(
    Guid Id, string Number, string PartyName, DateOnly Date, DocumentStatus Status, decimal GrandTotal,
    DateTimeOffset CreatedAtUtc = default, bool IsWholesale = false);
