using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Reports;

// EMI schedule register report.
public sealed record EmiReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<EmiSaleRow> Sales,
    decimal CashPrice,
    decimal Markup,
    decimal DownPayment,
    decimal Financed,
    IReadOnlyList<EmiCollectionRow> Collections,
    decimal Collected,
    EmiSummaryDto Standing);
