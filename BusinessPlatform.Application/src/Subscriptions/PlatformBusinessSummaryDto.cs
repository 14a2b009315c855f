/*
 * Holds one immutable snapshot of platform-wide business, catalogue, party, document and staff
 * counts, with sales and purchase values and breakdowns by type and size.
 */
namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Record equality compares every field, but the two list fields compare by reference rather than
/// by contents.
/// </summary>
public sealed record PlatformBusinessSummaryDto(
    int TotalBusinesses,
    int ActiveBusinesses,
    int NewLast30d,
    int TradingLast30d,
    int TotalProducts,
    int TotalServices,
    int TotalParties,
    int TotalCustomers,
    int TotalSuppliers,
    int TotalSalesDocs,
    decimal TotalSalesValue,
    int TotalPurchaseDocs,
    decimal TotalPurchaseValue,
    int SalesDocsLast30d,
    decimal SalesValueLast30d,
    int TotalEmployees,
    int TotalMembers,
    string CurrencyCode,
    IReadOnlyList<BusinessTypeCountDto> ByType,
    IReadOnlyList<BusinessSizeCountDto> BySize);
