/*
 * Immutable record types that carry report results: a cash flow summary, per-provider commission
 * rows with their report totals, and per-referrer monthly referral rows.
 */
namespace BusinessPlatform.Application.Reports;
public sealed record CashFlowReport(DateOnly From, DateOnly To, decimal Operating, decimal Investing, decimal Financing,
    decimal NetChange, decimal OpeningCash, decimal ClosingCash);
public sealed record CommissionRow(Guid ProviderId, string ProviderName, int Services, decimal Revenue, decimal Commission, decimal Paid, decimal Outstanding);
/// <summary>
/// Holds the row list with overall totals for the From–To range; record equality compares Rows by
/// reference, not item by item.
/// </summary>
public sealed record CommissionReport(DateOnly From, DateOnly To, IReadOnlyList<CommissionRow> Rows, decimal TotalRevenue, decimal TotalCommission, decimal TotalPaid, decimal TotalOutstanding);
public sealed record ReferralRow(Guid ReferrerId, string ReferrerName, string Month, int Bills, decimal TestTotal, decimal Commission, decimal Returned, decimal Net);
