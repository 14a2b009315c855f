namespace BusinessPlatform.Application.Purchases;

/// <summary>Find-by-item aggregate: count of matching purchase documents plus
/// spend and payable totals.</summary>
public sealed record PurchaseSummaryDto(int Count, decimal Spend, decimal Payable);
