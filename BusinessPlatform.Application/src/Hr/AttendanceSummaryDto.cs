namespace BusinessPlatform.Application.Hr;

/// <summary>Per-employee attendance counts for a date window. The
/// frontend does no math; it renders what the server returns.</summary>
public sealed record AttendanceSummaryDto(
    DateOnly From,
    DateOnly To,
    int WorkingDays,
    IReadOnlyList<AttendanceSummaryRow> Rows);
