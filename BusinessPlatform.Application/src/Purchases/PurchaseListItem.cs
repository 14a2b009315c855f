using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Purchases;

/// <summary>Row for the purchase-invoice list. PaymentSummary is null when there
/// are no payments. <paramref name="MatchedQty"/>/<paramref name="MatchedReturnable"/>
/// apply only to find-by-item results and are null otherwise.</summary>
public sealed record PurchaseListItem(
    Guid Id, string Number, string PartyName, DateOnly Date,
    SaleType PurchaseType, DocumentStatus Status, decimal GrandTotal,
    decimal PaidAmount, decimal ReturnSettled = 0m,
    DateTimeOffset CreatedAtUtc = default,
    string? CreatedByName = null, string? PaymentSummary = null,
    string? BranchName = null,
    DocumentLink? Replaces = null, DocumentLink? ReplacedBy = null,
    Guid? PartyId = null,
    IReadOnlyList<UnitQty>? TotalQty = null,
    string? Currency = null, decimal? ExchangeRate = null, decimal? ForeignTotal = null,
    decimal ForeignPaid = 0m,
    decimal? MatchedQty = null, decimal? MatchedReturnable = null);
