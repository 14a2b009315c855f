using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

// The signed-in employee's view of one day's attendance: the day's status (if any) plus in/out times and
// lateness/overtime. `IsEmployee` is false when the signed-in user isn't linked to an employee record.
// Month-to-date counts (present/half/absent/leave/late, and working days elapsed) are carried alongside.
public sealed record MyAttendanceDto(
    bool IsEmployee, string EmployeeName, DateOnly Date,
    bool IsWeeklyOff, bool AutoAttendance,
    AttendanceStatus? Status, TimeOnly? CheckIn, TimeOnly? CheckOut,
    int WorkedMinutes, int LateMinutes, int OvertimeMinutes, bool IsSelfCheckIn,
    int PresentDays, int HalfDays, int AbsentDays, int LeaveDays, int LateCount, int WorkingDaysSoFar);

// The outcome of an employee's self check-in.
// `Recorded` is false when the signed-in user isn't linked to an employee record;
// `Created` is false when a record for that day already existed.
public sealed record SelfCheckInResult(bool Recorded, bool Created, DateOnly Date, TimeOnly? CheckIn, TimeOnly? CheckOut);

// The body of a new leave request.
public sealed record CreateLeaveRequest(
    Guid EmployeeId, LeaveType Type, DateOnly FromDate, DateOnly ToDate, string Reason, decimal? Days = null);

// The approver's decision on a leave request — `Approve` true is Approve, false is Reject.
public sealed record DecideLeaveRequest(bool Approve, string Note);
