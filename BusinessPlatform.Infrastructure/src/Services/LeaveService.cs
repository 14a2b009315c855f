using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Leave — requests, the balance, and the portal's "my leave" view. The sums live here,
/// not on the entity: a request's <see cref="LeaveRequest.Days"/> is booked up front, yet only an
/// <i>approved</i> request reduces the balance.
/// </summary>
public sealed class LeaveService : ILeaveService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUser _user;
    private readonly IAttendanceService _attendance;

    public LeaveService(AppDbContext db, ICurrentUser user, IAttendanceService attendance)
    {
        _db = db;
        _user = user;
        _attendance = attendance;
    }

    public async Task<IReadOnlyList<LeaveRequestDto>> ListAsync(
        int? year, Guid? employeeId, LeaveStatus? status, CancellationToken ct)
    {
        // The configured leave year, so the register and the balances quote the same window.
        var settings = await _attendance.GetSettingsAsync(ct);
        var y = year ?? CurrentLeaveYear(settings.LeaveYearStartMonth);
        var (from, to) = LeaveYear(y, settings.LeaveYearStartMonth);

        var query = _db.LeaveRequests.AsNoTracking()
            .Where(r => r.FromDate <= to && r.ToDate >= from);

        if (employeeId is { } eid) query = query.Where(r => r.EmployeeId == eid);
        if (status is { } st) query = query.Where(r => r.Status == st);

        return await query
            .OrderByDescending(r => r.FromDate)
            .Join(_db.Employees.AsNoTracking(), r => r.EmployeeId, e => e.Id, (r, e) => new LeaveRequestDto(
                r.Id, r.EmployeeId, e.FullName, r.Type, r.FromDate, r.ToDate,
                r.Days, r.Status, r.Reason, r.DecisionNote, r.DecidedAtUtc))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Files a request for the signed-in user's own employee record — the portal's
    /// "Apply for leave" and the dashboard's one-click.
    /// </summary>
    public async Task<Result<LeaveRequestDto>> CreateMineAsync(CreateMyLeaveRequest input, CancellationToken ct)
    {
        // Inactive records are excluded, so a user linked only to a departed employee cannot file
        // leave.
        var myId = await _db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == _user.UserId && e.IsActive)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct);

        return myId is { } employeeId
            ? await CreateAsync(new CreateLeaveRequest(
                employeeId, input.Type, input.FromDate, input.ToDate, input.Reason, null), ct)
            : Error.Validation("You are not on the payroll for this business, so there is no leave to apply for.");
    }

    public async Task<Result<LeaveRequestDto>> CreateAsync(CreateLeaveRequest input, CancellationToken ct)
    {
        if (input.ToDate < input.FromDate)
        {
            return Error.Validation("The last day cannot be before the first day.");
        }

        // A year's cap, so a fat-fingered end date can't file years of leave.
        if (input.ToDate.DayNumber - input.FromDate.DayNumber > 366)
        {
            return Error.Validation("A single leave request cannot span more than a year.");
        }

        var employee = await _db.Employees.AsNoTracking()
            .Where(e => e.Id == input.EmployeeId)
            .Select(e => new { e.Id, e.FullName, e.IsActive })
            .FirstOrDefaultAsync(ct);
        if (employee is null)
        {
            return Error.Validation("Employee not found.");
        }
        if (!employee.IsActive)
        {
            return Error.Validation("That employee is no longer active.");
        }

        var settings = await _attendance.GetSettingsAsync(ct);
        // A Days value supplied by the caller is used as given, even where it differs from the
        // dates. Otherwise only working days are counted, so a weekend-only range gives zero and
        // is turned away below.
        var days = input.Days ?? AttendanceService.WorkingDaysBetween(input.FromDate, input.ToDate, settings.WeeklyOffDays);
        if (days <= 0)
        {
            return Error.Validation("Those dates contain no working days.");
        }

        // No two pending-or-approved requests may share a day.
        var overlaps = await _db.LeaveRequests.AnyAsync(r =>
            r.EmployeeId == input.EmployeeId
            && (r.Status == LeaveStatus.Pending || r.Status == LeaveStatus.Approved)
            && r.FromDate <= input.ToDate && r.ToDate >= input.FromDate, ct);
        if (overlaps)
        {
            return Error.Conflict("This employee already has leave requested or approved on those dates.");
        }

        var request = new LeaveRequest
        {
            EmployeeId = input.EmployeeId,
            Type = input.Type,
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            Days = days,
            Reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim(),
            Status = LeaveStatus.Pending,
        };
        _db.LeaveRequests.Add(request);
        await _db.SaveChangesAsync(ct);

        return Result.Success(ToDto(request, employee.FullName));
    }

    public async Task<Result<LeaveRequestDto>> DecideAsync(Guid id, DecideLeaveRequest input, CancellationToken ct)
    {
        var request = await _db.LeaveRequests.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (request is null)
        {
            return Error.NotFound("Leave request not found.");
        }

        // Deciding twice would silently re-stamp the approval's day — make a caller look again instead.
        if (request.Status != LeaveStatus.Pending)
        {
            return Error.Conflict("This request has already been decided.");
        }

        request.Status = input.Approve ? LeaveStatus.Approved : LeaveStatus.Rejected;
        request.DecisionNote = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        request.DecidedByUserId = _user.IsAuthenticated ? _user.UserId : null;
        request.DecidedAtUtc = DateTimeOffset.UtcNow;

        if (input.Approve)
        {
            // Attendance rows are only queued here and are written in the same save as the status
            // change that follows, so the approval and the roll are stored together.
            await StampAttendanceAsync(request, ct);
        }

        await _db.SaveChangesAsync(ct);

        var name = await _db.Employees.AsNoTracking()
            .Where(e => e.Id == request.EmployeeId).Select(e => e.FullName).FirstOrDefaultAsync(ct) ?? "";
        return Result.Success(ToDto(request, name));
    }

    public async Task<Result> CancelAsync(Guid id, CancellationToken ct)
    {
        var request = await _db.LeaveRequests.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (request is null)
        {
            return Result.Failure(Error.NotFound("Leave request not found."));
        }

        // Cancelling twice succeeds without changing anything, so the original cancel time and
        // user are kept.
        if (request.Status == LeaveStatus.Cancelled)
        {
            return Result.Success();
        }

        // This must be read before the status is overwritten on the next line, or the roll
        // clean-up would never run.
        var wasApproved = request.Status == LeaveStatus.Approved;
        request.Status = LeaveStatus.Cancelled;
        request.DecidedByUserId = _user.IsAuthenticated ? _user.UserId : null;
        request.DecidedAtUtc = DateTimeOffset.UtcNow;

        // Only an approved request stamped the roll, so only then do its leave rows come off again.
        if (wasApproved)
        {
            var from = request.FromDate;
            var to = request.ToDate;
            // Only Leave rows in the range are removed. A punch or status that approval overwrote
            // is not brought back.
            var booked = await _db.Attendances
                .Where(a => a.EmployeeId == request.EmployeeId && a.Date >= from && a.Date <= to
                            && a.Status == AttendanceStatus.Leave)
                .ToListAsync(ct);
            _db.Attendances.RemoveRange(booked);
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Approval stamps the leave onto the roll — one <see cref="AttendanceStatus.Leave"/> row per
    /// working day — so the day drops out of the payroll's unrecorded pile.
    /// <para>
    /// A day already carrying a punch or a manual status is HR's known to overwrite.
    /// Weekly-off days are skipped: they're already paid rest.
    /// </para>
    /// </summary>
    private async Task StampAttendanceAsync(LeaveRequest request, CancellationToken ct)
    {
        var settings = await _attendance.GetSettingsAsync(ct);
        var offs = settings.WeeklyOffDays.ToHashSet();

        var from = request.FromDate;
        var to = request.ToDate;
        var existing = await _db.Attendances
            .Where(a => a.EmployeeId == request.EmployeeId && a.Date >= from && a.Date <= to)
            .ToDictionaryAsync(a => a.Date, ct);

        for (var d = from; d <= to; d = d.AddDays(1))
        {
            // Weekly-off days get no row, which matches the working-day count used when the
            // request was filed.
            if (offs.Contains(d.DayOfWeek))
            {
                continue;
            }
            // An existing day is turned into leave in place, its punches and minutes are cleared,
            // and it is marked manual. An absent day gets a fresh leave row.
            if (existing.TryGetValue(d, out var row))
            {
                row.Status = AttendanceStatus.Leave;
                row.CheckIn = row.CheckOut = null;
                row.LateMinutes = row.OvertimeMinutes = 0;
                row.WorkedMinutes = 0;
                row.Source = AttendanceSource.Manual;
            }
            else
            {
                _db.Attendances.Add(new Attendance
                {
                    EmployeeId = request.EmployeeId,
                    Date = d,
                    Status = AttendanceStatus.Leave,
                    Source = AttendanceSource.Manual,
                });
            }
        }
    }

    public async Task<MyLeaveDto> MineAsync(int? year, CancellationToken ct)
    {
        // Only the leave-year start is used here. BalancesAsync and ListAsync below each fetch the
        // settings again themselves.
        var settings = await _attendance.GetSettingsAsync(ct);
        var y = year ?? CurrentLeaveYear(settings.LeaveYearStartMonth);

        var me = await _db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == _user.UserId && e.IsActive)
            .Select(e => new { e.Id, e.FullName })
            .FirstOrDefaultAsync(ct);

        if (me is null)
        {
            // A user with no active employee record gets an empty view with zero balances instead
            // of an error.
            return new MyLeaveDto(false, null, y, 0, 0, 0, 0, []);
        }

        var requests = await ListAsync(y, me.Id, null, ct);
        var balances = await BalancesAsync(y, ct);
        // The balances cover every active employee, and this picks out the caller's row.
        var row = balances.Rows.FirstOrDefault(r => r.EmployeeId == me.Id);

        return new MyLeaveDto(true, me.FullName, balances.LeaveYear,
            row?.Entitlement ?? 0, row?.Taken ?? 0, row?.Pending ?? 0, row?.Remaining ?? 0, requests);
    }

    public async Task<LeaveBalancesDto> BalancesAsync(int? year, CancellationToken ct)
    {
        var settings = await _attendance.GetSettingsAsync(ct);
        var y = year ?? CurrentLeaveYear(settings.LeaveYearStartMonth);
        var (from, to) = LeaveYear(y, settings.LeaveYearStartMonth);

        var employees = await _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.FullName)
            .Select(e => new { e.Id, e.FullName, e.Code, e.JoinDate, e.AnnualLeaveDays })
            .ToListAsync(ct);

        // Unpaid leave is reported beside the balance but never draws it down.
        var taken = await _db.LeaveRequests.AsNoTracking()
            .Where(r => r.FromDate <= to && r.ToDate >= from
                        && (r.Status == LeaveStatus.Approved || r.Status == LeaveStatus.Pending))
            .GroupBy(r => r.EmployeeId)
            .Select(g => new
            {
                EmployeeId = g.Key,
                Approved = g.Sum(x => x.Status == LeaveStatus.Approved && x.Type != LeaveType.Unpaid ? x.Days : 0m),
                Pending = g.Sum(x => x.Status == LeaveStatus.Pending ? x.Days : 0m),
                Unpaid = g.Sum(x => x.Status == LeaveStatus.Approved && x.Type == LeaveType.Unpaid ? x.Days : 0m),
            })
            .ToDictionaryAsync(x => x.EmployeeId, ct);

        var rows = employees.Select(e =>
        {
            // A per-employee figure for annual days takes precedence over the business-wide
            // setting, even when it is zero.
            var entitlement = Entitlement(e.AnnualLeaveDays ?? settings.AnnualLeaveDays, e.JoinDate,
                from, to, settings.ProRateFirstYear);
            taken.TryGetValue(e.Id, out var t);
            // Employees with no requests in the window have no entry in the dictionary, so every
            // sum falls back to zero.
            var approved = t?.Approved ?? 0;
            // Remaining takes off only approved, paid days. Pending days are shown but not
            // deducted, so Remaining can go negative once approved days exceed the entitlement.
            return new LeaveBalanceRow(e.Id, e.FullName, e.Code, e.JoinDate, entitlement, approved,
                t?.Pending ?? 0, entitlement - approved, t?.Unpaid ?? 0);
        }).ToList();

        return new LeaveBalancesDto(y, from, to, rows);
    }

    /// <summary>
    /// A year's entitlement, pro-rated for someone who joined during the leave year: the months
    /// from the joining month (counted whole) to the year's end, rounded to the nearest half day.
    /// </summary>
    internal static decimal Entitlement(decimal annualDays, DateOnly? joinDate, DateOnly yearFrom, DateOnly yearTo, bool proRate)
    {
        if (annualDays <= 0)
        {
            return 0;
        }
        // No pro-rating, no join date, or a join on or before the year's first day all earn the
        // full entitlement.
        if (!proRate || joinDate is not { } join || join <= yearFrom)
        {
            return annualDays;
        }
        // Someone joining after the year has ended has earned nothing in it.
        if (join > yearTo)
        {
            return 0;
        }

        // The joining month counts in full whatever the day, and the months can run over a year
        // boundary. With a year from 1 April to 31 March and a join on 20 January, this is (Y+1 −
        // Y+1) × 12 + 3 − 1 + 1 = 3 months.
        var months = (yearTo.Year - join.Year) * 12 + yearTo.Month - join.Month + 1;
        // Scales the year's days by the whole months covered, then rounds to the nearest half day
        // by doubling, rounding and halving. Example: 15 days for someone joining in the 4th month
        // of a calendar leave year gives 10 months, 15 × 10 / 12 = 12.5, doubled 25, so 12.5 days.
        // With 20 days and 7 months it is 11.67, doubled 23.33, rounded 23, so 11.5. The clamp
        // keeps the result between zero and the full year.
        return Math.Round(annualDays * Math.Clamp(months, 0, 12) / 12m * 2, MidpointRounding.AwayFromZero) / 2;
    }

    /// <summary>The leave-year column label's year and its bounds, for a start month between 1 and 12.</summary>
    internal static (DateOnly From, DateOnly To) LeaveYear(int year, int startMonth)
    {
        // An out-of-range start month is clamped rather than rejected, so 0 becomes the first
        // month and 13 the twelfth.
        var from = new DateOnly(year, Math.Clamp(startMonth, 1, 12), 1);
        // The window runs to the day before the same date one year later. A start month of 4 in
        // year Y gives 1 April Y to 31 March Y+1, and the year label is the year in which the
        // window starts.
        return (from, from.AddYears(1).AddDays(-1));
    }

    /// <summary>The label year of the leave year today falls in: with a start month of 4, 15 Feb Y
    /// gives Y-1 and 15 Apr Y gives Y.</summary>
    internal static int CurrentLeaveYear(int startMonth)
    {
        var now = DateTime.UtcNow;
        return now.Month < Math.Clamp(startMonth, 1, 12) ? now.Year - 1 : now.Year;
    }

    private static LeaveRequestDto ToDto(LeaveRequest r, string employeeName) => new(
        r.Id, r.EmployeeId, employeeName, r.Type, r.FromDate, r.ToDate, r.Days,
        r.Status, r.Reason, r.DecisionNote, r.DecidedAtUtc);
}
