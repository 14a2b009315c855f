/*
 * Immutable record of HR settings: work start and end times, grace minutes, full-day and half-day
 * minute counts, weekly off days, auto-attendance flag, annual leave days, first-year pro-rating
 * flag and leave-year start month.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Hr;

public sealed record HrSettingsDto(
    TimeOnly WorkStart,
    TimeOnly WorkEnd,
    int GraceMinutes,
    int FullDayMinutes,
    int HalfDayMinutes,
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    bool AutoAttendance,
    decimal AnnualLeaveDays,
    bool ProRateFirstYear,
    int LeaveYearStartMonth);
