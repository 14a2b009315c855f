using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>Marks attendance for one employee on one day.</summary>
public sealed record MarkAttendance(
    Guid EmployeeId,
    DateOnly Date,
    AttendanceStatus Status,
    TimeOnly? CheckIn = null,
    TimeOnly? CheckOut = null,
    string? Note = null);

/// <summary>One row inside <see cref="MarkAttendanceBulk"/>.</summary>
public sealed record MarkAttendanceBulkRow(
    Guid EmployeeId,
    AttendanceStatus Status,
    TimeOnly? CheckIn = null,
    TimeOnly? CheckOut = null);

/// <summary>
/// Marks attendance for many employees on the same day.
/// </summary>
public sealed record MarkAttendanceBulk(
    DateOnly Date,
    IReadOnlyList<MarkAttendanceBulkRow> Rows);

/// <summary>
/// Monthly per-employee attendance summary.
/// </summary>
public sealed record AttendanceSummaryRow(
    Guid EmployeeId,
    string EmployeeName,
    string? EmployeeCode,
    string? Designation,
    int PresentDays,
    int HalfDays,
    int AbsentDays,
    int LeaveDays,
    int HolidayDays,
    int LateCount,
    int LateMinutes,
    int WorkedMinutes,
    int OvertimeMinutes,
    int WorkingDays);
