/*
 * Immutable records carry date-ranged loyalty, category and discount report results. Each pairs a
 * From–To range with its rows and totals that are stored as given, so nothing here checks them
 * against the row sums.
 */
namespace BusinessPlatform.Application.Reports;

public sealed record LoyaltyReport(DateOnly From, DateOnly To, IReadOnlyList<LoyaltyRow> Rows, int TotalEarned, int TotalRedeemed, decimal RedeemedValue, int OutstandingPoints, decimal OutstandingValue, int MemberCount);

public sealed record CategoryAggRow(Guid CategoryId, string Category, int Count, decimal Amount);
public sealed record CategoryReport(DateOnly From, DateOnly To, string Kind, IReadOnlyList<CategoryAggRow> Rows, decimal Total);

/// <summary>
/// Total is a separate field, not derived from SalesDiscount and PurchaseDiscount.
/// </summary>
public sealed record DiscountRow(Guid PartyId, string Party, decimal SalesDiscount, decimal PurchaseDiscount, decimal Total);
public sealed record DiscountReport(DateOnly From, DateOnly To, IReadOnlyList<DiscountRow> Rows, decimal TotalSales, decimal TotalPurchase);
