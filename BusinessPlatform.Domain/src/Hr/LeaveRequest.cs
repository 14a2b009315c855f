using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// An HR leave ledger row — one request per (employee, leave type, date range, status).
/// Approval STAMPS NOTHING on an <see cref="Employee"/> (it does not set
/// <c>Employee.LeftOn</c>) — <c>LeftOn</c> is settled manually by the owner.
/// </summary>
public class LeaveRequest : TenantEntity
{
    /// <summary>The <see cref="Employee"/> this request is for.</summary>
    public Guid EmployeeId { get; set; }
    /// <summary>Paid / Unpaid / Sick / Casual / Maternity — informational for now, does not feed pay.</summary>
    public LeaveType Type { get; set; }
    /// <summary>First day off (inclusive).</summary>
    public DateOnly FromDate { get; set; }
    /// <summary>Last day off (inclusive); must be on or after <see cref="FromDate"/> — a same-day request is allowed.</summary>
    public DateOnly ToDate { get; set; }
    /// <summary>Supports a fractional first or last day (<c>0.5</c> = half-day).
    /// Client-entered, not server-derived from the date span.</summary>
    public decimal Days { get; set; }
    /// <summary>Pending until an Admin approves or rejects — both decisions stamp the caller's user id and time below.</summary>
    public LeaveStatus Status { get; set; }
    /// <summary>
    /// Optional free text from the requester.
    /// </summary>
    public string? Reason { get; set; }
    /// <summary>Set on Approve/Reject — the deciding user.</summary>
    public Guid? DecidedByUserId { get; set; }
    /// <summary>Set on Approve/Reject — when the decision landed.</summary>
    public DateTimeOffset? DecidedAtUtc { get; set; }
    /// <summary>Optional free-text reason carried from the Approve/Reject call.</summary>
    public string? DecisionNote { get; set; }
}
