namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Shift and reconciliation facts for one date range: per-counter summaries, per-shift detail and the range totals.
/// </summary>
public sealed record CounterShiftReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<CounterSummaryRow> Counters,
    IReadOnlyList<ShiftReportRow> Shifts,
    int TotalShifts,
    int TotalBills,
    decimal TotalSales,
    decimal TotalShort,
    decimal TotalOver);
