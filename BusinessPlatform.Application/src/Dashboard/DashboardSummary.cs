/*
 * Carries one dashboard snapshot dated AsOf, with optional figures, lists and nested summaries for
 * the period it covers.
 */
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// Only AsOf is required; every other member defaults to null, so a builder can fill just the
/// sections it computes, and null means not supplied rather than zero. Value equality compares list
/// members with their own Equals, which for ordinary lists means reference equality.
/// </summary>
public sealed record DashboardSummary(
    DateOnly AsOf,
    decimal? ToReceive = null,
    decimal? ToGive = null,
    decimal? SalesThisMonth = null,
    decimal? PurchaseThisMonth = null,
    decimal? ExpenseThisMonth = null,
    decimal? NetProfitThisMonth = null,
    decimal? CashAndBankBalance = null,
    decimal? StockValue = null,
    int? LowStockCount = null,
    IReadOnlyList<CashflowPoint>? Cashflow = null,
    IReadOnlyList<DashboardTxn>? RecentTransactions = null,
    IReadOnlyList<ExpenseSlice>? ExpenseByCategory = null,
    IReadOnlyList<TopProduct>? TopProducts = null,
    IReadOnlyList<TrendPoint>? SalesPurchaseTrend = null,
    int? NearExpiryCount = null,
    IReadOnlyList<ExpenseSlice>? IncomeByCategory = null,
    IReadOnlyList<AccountBalance>? AccountBalances = null,
    TodaySnapshot? Today = null,
    MyPerformance? Mine = null,
    DateOnly? PeriodFrom = null,
    DateOnly? PeriodTo = null,
    string? CashflowBucket = null,
    IReadOnlyList<CashflowPoint>? CashflowForecast = null,
    double? CashflowForecastAccuracy = null,
    string? CashflowForecastBasis = null,
    int? OutOfStockCount = null,
    EmiSummaryDto? Emi = null,
    decimal? SharedCashAndBank = null,
    decimal? SharedStockValue = null)
{
    /// <summary>
    /// Declared outside the positional list, so it is neither a constructor nor a Deconstruct
    /// parameter; set it through an object initializer or a with expression. It still takes part in
    /// equality and ToString.
    /// </summary>
    public decimal? SoldForOthersThisMonth { get; init; }
}
