namespace BusinessPlatform.Application.Reports;

/// <summary>One (weekday, hour) cell of the peak-hours heatmap: how many bills fell
/// in that slot over the date range, and their sales.</summary>
public sealed record PeakHourCell(int Weekday, int Hour, int Bills, decimal Sales);

/// <summary>Peak-hours / traffic heatmap over a date range.</summary>
public sealed record PeakHoursReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<PeakHourCell> Cells,
    int TotalBills,
    decimal TotalSales,
    int? BusiestHour,
    int? BusiestWeekday);
