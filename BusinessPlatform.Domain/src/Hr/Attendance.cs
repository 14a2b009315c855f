using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// One day's attendance for one employee — an employee-keyed record the payroll
/// engine can read directly. Checkout extends the day's open row; it does not
/// back-stamp a row recorded at a different time.
/// <para>
/// <see cref="Status"/> drives the payroll engine: a
/// <see cref="AttendanceStatus.Present"/> day counts fully, a <see cref="AttendanceStatus.Late"/>
/// day counts the same as present for the day's wage, while <see cref="AttendanceStatus.Away"/> and
/// <see cref="AttendanceStatus.Absent"/> count nothing. <see cref="WorkedMinutes"/>,
/// <see cref="LateMinutes"/> and <see cref="OvertimeMinutes"/> are
/// recorded but do not yet enter payroll — pay is day-based.
/// </para>
/// </summary>
public class Attendance : TenantEntity
{
    /// <summary>The attended <see cref="Employee"/>.</summary>
    public Guid EmployeeId { get; set; }
    /// <summary>The attendance day — the local business date the check was made on, captured at the client and sent verbatim.</summary>
    public DateOnly Date { get; set; }
    /// <summary>Present / Absent / Late / Away — see the class remark for how payroll treats each.</summary>
    public AttendanceStatus Status { get; set; }
    /// <summary>
    /// Legacy check-in time. Kept as a column so an existing row's
    /// human-entered check-in time is not silently discarded.
    /// </summary>
    public TimeOnly? CheckIn { get; set; }
    /// <summary>Legacy check-out time, exactly as <see cref="CheckIn"/>.</summary>
    public TimeOnly? CheckOut { get; set; }
    /// <summary>Elapsed minutes on the open/closed session; <c>0</c> for an <see cref="AttendanceStatus.Absent"/>/<see cref="AttendanceStatus.Away"/> day. Informational — does not (yet) enter gross pay.</summary>
    public int WorkedMinutes { get; set; }
    /// <summary>Informational; never a payroll input.</summary>
    public int LateMinutes { get; set; }
    /// <summary>Informational; never a payroll input.</summary>
    public int OvertimeMinutes { get; set; }
    /// <summary>Manual (Admin) vs Kiosk (self check-in).</summary>
    public AttendanceSource Source { get; set; }
    /// <summary>Free text for the day — a correction reason, a half-day override note, whatever an Admin types; null when there's nothing worth recording beyond the fields above.</summary>
    public string? Note { get; set; }
}
