/*
 * Defines an immutable data shape for a purchase document. The positional parameters hold its
 * identity, party, status, totals and lines. Trailing defaulted parameters let callers leave out
 * discount, charge, audit, payment and return figures. Init-only properties, set through object
 * initializers, carry cancellation and correction links, party contact details, extra costs,
 * currency and credit references.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Record equality compares Lines and Payments by reference, so two instances whose lists hold
/// equal items but are different list objects are not equal. PurchaseType reuses the sales SaleType
/// enum.
/// </summary>
public sealed record PurchaseDto(
    Guid Id, string Number, Guid PartyId, string PartyName, Guid WarehouseId, DateOnly Date,
    SaleType PurchaseType, DocumentStatus Status, string SupplierInvoiceNo,
    decimal SubTotal, decimal TaxTotal, decimal GrandTotal, decimal PaidAmount,
    IReadOnlyList<PurchaseLineDto> Lines,
    decimal DiscountTotal = 0, decimal ChargesTotal = 0, string? ChargesLabel = null,
    DateTimeOffset CreatedAtUtc = default, Guid CreatedByUserId = default, string? CreatedByName = null,
    IReadOnlyList<BusinessPlatform.Application.Sales.SalesPaymentDto>? Payments = null,
    decimal ChangeAmount = 0, decimal SettledOutstanding = 0, string? Notes = null,
    decimal ContainerCreditTotal = 0, decimal ReturnedTotal = 0, decimal ReturnSettled = 0)
{
    public string? CancelledByName { get; init; }
    public DateTimeOffset? CancelledAtUtc { get; init; }
    public DateTimeOffset? CorrectedAtUtc { get; init; }
    public DocumentLink? Replaces { get; init; }
    public DocumentLink? ReplacedBy { get; init; }
    public Common.WindowState Window { get; init; }
    public string? PartyPhone { get; init; }
    public string? PartyAddress { get; init; }
    public decimal CreditApplied { get; init; }
    public decimal ExtraCostTotal { get; init; }
    /// <summary>
    /// The null! only silences the nullable warning. This property stays null unless an object
    /// initializer assigns it.
    /// </summary>
    public IReadOnlyList<PurchaseExtraCostInput> ExtraCosts { get; init; } = null!;
    public Guid? ExtraCostAccountId { get; init; }
    public string? ExtraCostAccountName { get; init; }
    public string? Currency { get; init; }
    public decimal? ExchangeRate { get; init; }
    public decimal? ForeignTotal { get; init; }
    public decimal ForeignPaid { get; init; }
    public decimal ForeignOpen { get; init; }
    public Guid? LetterOfCreditId { get; init; }
}
