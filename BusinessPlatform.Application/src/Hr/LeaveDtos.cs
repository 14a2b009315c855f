/*
 * Immutable records that carry leave requests, per-employee leave balances and the input for a new
 * leave request; they hold data only and compute nothing, so values such as Days and Remaining
 * must be filled in by whoever builds them.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

public sealed record LeaveRequestDto(
    Guid Id,
    Guid EmployeeId,
    string? EmployeeName,
    LeaveType Type,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal Days,
    LeaveStatus Status,
    string? Reason,
    string? DecisionNote,
    DateTimeOffset? DecidedAtUtc);

public sealed record LeaveBalanceRow(
    Guid EmployeeId,
    string EmployeeName,
    string? EmployeeCode,
    DateOnly? JoinDate,
    decimal Entitlement,
    decimal Taken,
    decimal Pending,
    decimal Remaining,
    decimal UnpaidTaken);

/// <summary>
/// Groups balance rows under one leave year and its From–To date range.
/// </summary>
public sealed record LeaveBalancesDto(
    int LeaveYear,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<LeaveBalanceRow> Rows);

/// <summary>Create a leave request for the current user.</summary>
public sealed record CreateMyLeaveRequest(
    LeaveType Type,
    DateOnly FromDate,
    DateOnly ToDate,
    string? Reason = null);
