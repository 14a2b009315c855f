namespace BusinessPlatform.Application.Reports;

/// <summary>
/// The online-store trading report: order activity, fulfilment, the orders
/// by status and the top-selling products over a period.
/// </summary>
public sealed record OnlineStoreReport(
    DateOnly From,
    DateOnly To,
    int Orders,
    int Completed,
    int Cancelled,
    int Open,
    decimal OrderValue,
    decimal BilledRevenue,
    decimal AvgOrderValue,
    decimal CompletionRatePct,
    decimal CancelRatePct,
    int Customers,
    int RepeatCustomers,
    IReadOnlyList<OnlineStoreStatusRow> ByStatus,
    IReadOnlyList<OnlineStoreProductRow> TopProducts,
    IReadOnlyList<OnlineStoreDayRow> Daily);
