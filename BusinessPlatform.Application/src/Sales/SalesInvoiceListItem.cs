using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One row of the Sales Invoices list. <see cref="PaidAmount"/> is this invoice's own
/// payments only; a courier COLLECT settles the customer, not this invoice, so it surfaces
/// in <see cref="CollectFromPartyId"/> instead. Each linked unit's model and quantity is
/// carried in <see cref="TotalQty"/>, or <see cref="MatchedQty"/> for a stock-search hit.
///
/// Carries only what the list renders, as a flat record rather than the full
/// <c>SalesInvoice</c> entity.
/// </summary>
public sealed record SalesInvoiceListItem(
    Guid Id,
    string Number,
    string PartyName,
    DateOnly Date,
    SaleType SaleType,
    DocumentStatus Status,
    decimal GrandTotal,
    decimal PaidAmount,
    DateTimeOffset CreatedAtUtc = default,
    string? CreatedByName = null,
    string? PaymentSummary = null,
    decimal RewardRedeemed = 0m,
    decimal ReturnedTotal = 0m,
    decimal ReturnSettled = 0m,
    string? SalesPersonName = null,
    string? SalesChannelName = null,
    string? OnlineOrderNumber = null,
    string? BranchName = null,
    int? EmiMonths = null,
    DeliveryStage? DeliveryStage = null,
    bool IsWholesale = false,
    CourierParcelSummary? Parcel = null,
    Guid? CollectFromPartyId = null,
    DocumentLink? Replaces = null,
    DocumentLink? ReplacedBy = null,
    IReadOnlyList<UnitQty>? TotalQty = null,
    decimal? MatchedQty = null,
    decimal? MatchedReturnable = null);
