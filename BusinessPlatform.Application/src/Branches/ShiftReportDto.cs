namespace BusinessPlatform.Application.Branches;

/// <summary>A shift's X-report / Z-report, built for printing.</summary>
/// <param name="Shift">The selling-register shift summary.</param>
/// <param name="BranchName">The branch name (the report's letterhead).</param>
/// <param name="CashAccountName">The branch's cash drawer account name.</param>
/// <param name="SalesCount">The number of active invoices in the window.</param>
/// <param name="SalesTotal">The gross total of the active invoices.</param>
/// <param name="SalesPaid">The total paid against the active invoices.</param>
/// <param name="SalesDue">The total outstanding across the active invoices.</param>
/// <param name="CancelledCount">The number of cancelled invoices in the window.</param>
/// <param name="ReturnsCount">The number of cash returns in the window.</param>
/// <param name="ReturnsTotal">The total of the cash returns.</param>
/// <param name="ReturnsRefunded">The total physically refunded in cash.</param>
/// <param name="Tenders">The sold-tender mix.</param>
/// <param name="OpeningBook">The book amount the drawer opened with.</param>
/// <param name="OpeningFloat">The float banked in on opening.</param>
/// <param name="OpeningDifference">The difference between <paramref name="OpeningBook"/> and <paramref name="OpeningFloat"/>.</param>
/// <param name="DrawerMovement">The drawer cash movement since the float.</param>
/// <param name="ExpectedCash">The drawer's expected cash position.</param>
/// <param name="CountedCash">The counted cash.</param>
/// <param name="Difference">The signed over/short the count gave.</param>
public sealed record ShiftReportDto(
    ShiftSummaryDto Shift,
    string BranchName,
    string? CashAccountName,
    int SalesCount,
    decimal SalesTotal,
    decimal SalesPaid,
    decimal SalesDue,
    int CancelledCount,
    int ReturnsCount,
    decimal ReturnsTotal,
    decimal ReturnsRefunded,
    IReadOnlyList<ShiftTenderLine> Tenders,
    decimal OpeningBook,
    decimal OpeningFloat,
    decimal OpeningDifference,
    decimal DrawerMovement,
    decimal ExpectedCash,
    decimal CountedCash,
    decimal Difference);
