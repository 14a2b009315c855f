/*
 * Immutable record holding one employee's attendance for one date: status, optional check-in and
 * check-out times, worked, late and overtime minutes, source and optional note.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Hr;

public sealed record AttendanceDto(
    Guid Id, Guid EmployeeId, DateOnly Date, AttendanceStatus Status,
    TimeOnly? CheckIn, TimeOnly? CheckOut, int WorkedMinutes, int LateMinutes, int OvertimeMinutes,
    AttendanceSource Source, string? Note);
