namespace BusinessPlatform.Application.Reports;

/// <summary>
/// The end-of-day report: what the period brought in, what the sellers earned
/// and what belongs in the till, for the days <see cref="From"/> to
/// <see cref="To"/>.
///
/// The report reads one seller's taking, or every seller's. When
/// <see cref="IsSelfOnly"/> is set, it holds only the signed-in seller's own
/// figures. <see cref="NetProfit"/> is empty where no profit is worked out.
/// </summary>
public sealed record DayEndReport(
    DateOnly From,
    DateOnly To,
    string? SellerKey,
    string? SellerName,
    bool IsSelfOnly,
    DayEndSales Sales,
    DayEndDues Dues,
    DayEndPurchases Purchases,
    DayEndCashbook Cashbook,
    IReadOnlyList<DayEndAccountRow> Accounts,
    decimal? NetProfit,
    IReadOnlyList<DayEndSellerRow> Sellers,
    DayEndCashMatch CashMatch)
{
    /// <summary>The kind of period the report covers.</summary>
    public string Period { get; init; } = "custom";

    /// <summary>The day the period was chosen from.</summary>
    public DateOnly Anchor { get; init; }

    /// <summary>The first day of a week, for weekly periods.</summary>
    public DayOfWeek WeekStartsOn { get; init; } = DayOfWeek.Saturday;
}

/// <summary>
/// What the period took. Bill total is the bills' billed total. Collected on
/// bills and credit used split the taking by how it arrived; due given is new
/// open credit and is not either.
/// </summary>
public sealed record DayEndSales(
    int Bills,
    decimal BillTotal,
    decimal Discount,
    decimal Vat,
    decimal CollectedOnBills,
    decimal CreditUsed,
    decimal DueGiven,
    int CancelledBills,
    decimal CancelledAmount,
    int Returns,
    decimal ReturnAmount,
    decimal Refunded,
    decimal NetSales,
    decimal AverageBill,
    IReadOnlyList<DayEndCategoryRow> Categories,
    IReadOnlyList<DayEndProductRow> TopProducts,
    IReadOnlyList<DayEndMethodRow> Methods);
