using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>One employee's attendance for today (or any picked date). Mirrors a row
/// of attendance_records joined to the employee. CheckIn / CheckOut are nullable so
/// the UI can render the em-dash placeholder when the employee hasn't clocked anything.</summary>
public sealed record AttendanceTodayRow(
    Guid EmployeeId,
    string EmployeeName,
    string Designation,
    AttendanceStatus? Status,
    TimeOnly? CheckIn,
    TimeOnly? CheckOut,
    int WorkedMinutes,
    int LateMinutes,
    bool IsSelfCheckIn);

/// <summary>KPI strip + full row list for one day.</summary>
public sealed record AttendanceTodayDto(
    DateOnly Date,
    bool IsWeeklyOff,
    int Present,
    int Late,
    int Absent,
    int OnLeave,
    int Total,
    IReadOnlyList<AttendanceTodayRow> Rows);
