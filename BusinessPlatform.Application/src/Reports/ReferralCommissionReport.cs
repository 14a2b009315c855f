/*
 * Carries one page of referral commission rows for a date range, with Page, PageSize and the
 * summed bill, test, commission, returned and net figures.
 */
namespace BusinessPlatform.Application.Reports;

public sealed record ReferralCommissionReport(DateOnly From, DateOnly To,
    IReadOnlyList<ReferralRow> Rows, int Total, int Page, int PageSize,
    int TotalBills, decimal TotalTests, decimal TotalCommission,
    decimal TotalReturned, decimal TotalNet);
