/*
 * Keeps daily attendance for the current business. It reads and writes the HR policy stored as
 * "hr." key/value settings, records manual, roll-call and self check-in punches, and builds the
 * list, summary, self-service and today views. Each write path first loads the settings and turns
 * a status plus check-in/check-out into worked, late and overtime minutes, through Derive or, for
 * self check-in, inside its SQL. Single marks go through EF change tracking. Self check-in and the
 * roll-call sheet send raw upserts on the unique (BusinessId, EmployeeId, Date) index over the
 * context's own connection and transaction. Manual and bulk marks then drop the tenant cache
 * version.
 */
using System.Data.Common;
using System.Globalization;
using BusinessPlatform.Application.Abstractions;
using Npgsql;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// db supplies the tenant (CurrentBusinessId, HrBranchScope), the tables and the connection the raw
/// SQL borrows; user identifies the caller for self-service lookups and the audit columns; cache is
/// only used to invalidate.
/// </summary>
public sealed class AttendanceService(
    AppDbContext db, ICurrentUser user, ICacheService cache) : IAttendanceService
{
    // Policy lives in business_settings so each business bends the rules to its own shape without
    // a migration. The keys are read here, nowhere else.
    private static class Keys
    {
        public const string WorkStart = "hr.workStart";
        public const string WorkEnd = "hr.workEnd";
        public const string Grace = "hr.graceMinutes";
        public const string FullDay = "hr.fullDayMinutes";
        public const string HalfDay = "hr.halfDayMinutes";
        /// <summary>
        /// Stored in whatever text BusinessCalendar.Format produces and read back through
        /// BusinessCalendar.Parse, so both must agree on the layout.
        /// </summary>
        public const string WeeklyOff = "hr.weeklyOffDays";
        public const string AutoAttendance = "hr.autoAttendance";
        public const string AnnualLeave = "hr.annualLeaveDays";
        public const string ProRateFirstYear = "hr.proRateFirstYear";
        /// <summary>
        /// Read clamps this into 1–12, so a hand-edited value such as 0 or 15 still yields a usable
        /// month.
        /// </summary>
        public const string LeaveYearStart = "hr.leaveYearStartMonth";
    }

    // ---------- settings ----------

    public async Task<HrSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        // The prefix filter fetches every HR key in one query; a key with no row is simply missing
        // from the dictionary and takes its default in Read.
        var bag = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("hr."))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        return Read(bag);
    }

    /// <summary>
    /// Each field falls back to a default when its key is missing or does not parse: 09:00–18:00,
    /// 15 minutes grace, 480-minute full day, 240-minute half day, auto attendance on, 10 leave
    /// days, first-year pro-rating on, leave year from month 1. Weekly offs get both the raw value
    /// and whether the key exists, so an absent key and a stored empty value reach Parse as
    /// different cases.
    /// </summary>
    private static HrSettingsDto Read(IReadOnlyDictionary<string, string> bag) => new(
        Time(bag, Keys.WorkStart, new TimeOnly(9, 0)),
        Time(bag, Keys.WorkEnd, new TimeOnly(18, 0)),
        Int(bag, Keys.Grace, 15),
        Int(bag, Keys.FullDay, 480),
        Int(bag, Keys.HalfDay, 240),
        BusinessCalendar.Parse(bag.GetValueOrDefault(Keys.WeeklyOff), bag.ContainsKey(Keys.WeeklyOff)),
        Bool(bag, Keys.AutoAttendance, true),
        Dec(bag, Keys.AnnualLeave, 10m),
        Bool(bag, Keys.ProRateFirstYear, true),
        Math.Clamp(Int(bag, Keys.LeaveYearStart, 1), 1, 12));

    public async Task<Result<HrSettingsDto>> UpdateSettingsAsync(HrSettingsDto input, CancellationToken ct)
    {
        // Checks run in order and the first failure is returned, so nothing is written unless
        // every field passes.
        if (input.WorkEnd <= input.WorkStart)
            return Error.Validation("Closing time must be after opening time.");
        if (input.GraceMinutes is < 0 or > 240)
            return Error.Validation("Grace period must be between 0 and 240 minutes.");
        if (input.FullDayMinutes is < 60 or > 1440)
            return Error.Validation("A full working day must be between 1 and 24 hours.");
        // Half-day may equal the full day but not exceed it; for example with a 480-minute day,
        // 480 passes and 481 fails.
        if (input.HalfDayMinutes is < 0 || input.HalfDayMinutes > input.FullDayMinutes)
            return Error.Validation("Half-day minutes must be between 0 and a full working day.");
        var weekError = BusinessCalendar.Validate(input.WeeklyOffDays);
        if (weekError is not null) return Error.Validation(weekError);
        if (input.AnnualLeaveDays is < 0m or > 365m)
            return Error.Validation("Annual leave must be between 0 and 365 days.");
        if (input.LeaveYearStartMonth is < 1 or > 12)
            return Error.Validation("Leave year must start in a valid month.");

        // Values are written with the invariant culture and an HH:mm layout so the parsers in Read
        // get them back unchanged whatever the server's locale.
        await SetAsync(Keys.WorkStart, input.WorkStart.ToString("HH:mm", CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.WorkEnd, input.WorkEnd.ToString("HH:mm", CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.Grace, input.GraceMinutes.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.FullDay, input.FullDayMinutes.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.HalfDay, input.HalfDayMinutes.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.WeeklyOff, BusinessCalendar.Format(input.WeeklyOffDays), ct);
        await SetAsync(Keys.AutoAttendance, input.AutoAttendance ? "true" : "false", ct);
        await SetAsync(Keys.AnnualLeave, input.AnnualLeaveDays.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync(Keys.ProRateFirstYear, input.ProRateFirstYear ? "true" : "false", ct);
        await SetAsync(Keys.LeaveYearStart, input.LeaveYearStartMonth.ToString(CultureInfo.InvariantCulture), ct);
        // SetAsync only stages changes; this single save commits all ten keys together.
        await db.SaveChangesAsync(ct);
        // Returning a fresh read means the caller sees the values exactly as Read interprets them
        // from storage.
        return Result.Success(await GetSettingsAsync(ct));
    }

    /// <summary>
    /// Loads the row tracked so an existing key is updated in place and a new one is added; it
    /// never saves, leaving that to the caller's one SaveChangesAsync.
    /// </summary>
    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        var row = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null) db.BusinessSettings.Add(new Domain.Tenancy.BusinessSetting { Key = key, Value = value });
        else row.Value = value;
    }

    // ---------- marking ----------

    public async Task<Result<AttendanceDto>> MarkAsync(MarkAttendance input, CancellationToken ct)
    {
        // Manual times are wall-clock readings in the tenant's timezone, whatever the picker's mode.
        var checkIn = input.CheckIn;
        var checkOut = input.CheckOut;
        // Settings are re-read on every mark, so a policy change applies to the next punch without
        // a restart.
        var settings = await GetSettingsAsync(ct);
        // For example a Present mark from 09:40 to 19:30 under the defaults gives worked 590, late
        // 25 and overtime 110.
        var (worked, late, overtime) = Derive(input.Status, checkIn, checkOut, settings);

        // The unique (BusinessId, EmployeeId, Date) index allows at most one row per employee per
        // day, so this is either the row to overwrite or none.
        var existing = await db.Attendances.FirstOrDefaultAsync(
            a => a.EmployeeId == input.EmployeeId && a.Date == input.Date, ct);
        if (existing is null)
        {
            var row = new Domain.Hr.Attendance
            {
                EmployeeId = input.EmployeeId,
                Date = input.Date,
                Status = input.Status,
                CheckIn = checkIn,
                CheckOut = checkOut,
                WorkedMinutes = worked,
                LateMinutes = late,
                OvertimeMinutes = overtime,
                Source = AttendanceSource.Manual,
                Note = input.Note
            };
            db.Attendances.Add(row);
            // The row's Id is only read after this save, and invalidation follows it so a reader
            // that rebuilds the cache sees the new row.
            await db.SaveChangesAsync(ct);
            await InvalidateReadModelsAsync(ct);
            return Result.Success(new AttendanceDto(
                row.Id, row.EmployeeId, row.Date, row.Status, row.CheckIn, row.CheckOut,
                row.WorkedMinutes, row.LateMinutes, row.OvertimeMinutes, row.Source, row.Note));
        }
        existing.Status = input.Status;
        existing.CheckIn = checkIn;
        existing.CheckOut = checkOut;
        existing.WorkedMinutes = worked;
        existing.LateMinutes = late;
        existing.OvertimeMinutes = overtime;
        // Marking the row Manual also takes it out of self check-in's reach, since that upsert
        // only touches rows whose Source is 1.
        existing.Source = AttendanceSource.Manual;
        existing.Note = input.Note;
        await db.SaveChangesAsync(ct);
        await InvalidateReadModelsAsync(ct);
        return Result.Success(new AttendanceDto(
            existing.Id, existing.EmployeeId, existing.Date, existing.Status, existing.CheckIn, existing.CheckOut,
            existing.WorkedMinutes, existing.LateMinutes, existing.OvertimeMinutes, existing.Source, existing.Note));
    }

    /// <summary>
    /// Returns worked, late and overtime minutes. Absent and Leave give all zeros; Holiday counts
    /// the whole session as overtime; other statuses use the session length, or the configured half
    /// or full day when the times are missing or out is not after in.
    /// </summary>
    private static (int Worked, int Late, int Overtime) Derive(
        AttendanceStatus status, TimeOnly? checkIn, TimeOnly? checkOut, HrSettingsDto s)
    {
        // A full-day fact needs no time maths at all.
        if (status is AttendanceStatus.Absent or AttendanceStatus.Leave) return (0, 0, 0);

        // A holiday with no usable session, such as a missing punch or out not after in, records
        // nothing rather than a default day.
        if (status is AttendanceStatus.Holiday)
        {
            // A holiday worked for a shift is normal in factories and clinics; record it as overtime.
            if (checkIn is not { } hi || checkOut is not { } ho || ho <= hi) return (0, 0, 0);
            // The cast truncates partial minutes, so 08:00 to 10:30:45 gives 150 worked and 150
            // overtime.
            var h = (int)(ho - hi).TotalMinutes;
            return (h, 0, h);
        }

        // Half-day without a session defaults to the configured half-day length.
        var minutes = checkIn is { } a && checkOut is { } b && b > a
            ? (int)(b - a).TotalMinutes
            : status == AttendanceStatus.HalfDay ? s.HalfDayMinutes : s.FullDayMinutes;

        // Lateness needs only a check-in and is measured from WorkStart less grace: with 09:00 and
        // 15 minutes, a 09:40 punch gives 40 − 15 = 25, and anything up to 09:15 gives 0.
        var late = checkIn is { } ci
            ? Math.Max(0, (int)(ci.ToTimeSpan() - s.WorkStart.ToTimeSpan()).TotalMinutes - s.GraceMinutes)
            : 0;
        // Overtime is whatever exceeds the full day: 630 worked against 480 gives 150, and a
        // defaulted half day of 240 gives 0.
        return (minutes, late, Math.Max(0, minutes - s.FullDayMinutes));
    }

    public async Task<SelfCheckInResult> SelfCheckInAsync(CancellationToken ct)
    {
        // Returned whenever check-in cannot happen; its date is the UTC date because the business
        // clock has not been read yet.
        var noop = new SelfCheckInResult(false, false, DateOnly.FromDateTime(DateTime.UtcNow), null, null);
        if (!user.IsAuthenticated || db.CurrentBusinessId == Guid.Empty) return noop;

        // The caller must be linked to an active employee row; an unlinked or inactive user gets
        // the no-op result.
        var eid = await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == user.UserId && e.IsActive)
            .Select(e => (Guid?)e.Id).FirstOrDefaultAsync(ct);
        if (eid is null) return noop;

        var settings = await GetSettingsAsync(ct);
        if (!settings.AutoAttendance) return noop;

        // The business date and clock, not the server's (UTC) or the browser's.
        var (today, now) = await BusinessClock.TodayAsync(db, ct);
        // On a weekly off day the punch becomes a Holiday with no lateness, and overtimeAfter of 0
        // makes all time worked count as overtime.
        var isOff = settings.WeeklyOffDays.Contains(today.DayOfWeek);
        var status = isOff ? AttendanceStatus.Holiday : AttendanceStatus.Present;
        var late = isOff
            ? 0
            : Math.Max(0, (int)(now.ToTimeSpan() - settings.WorkStart.ToTimeSpan()).TotalMinutes - settings.GraceMinutes);
        // On working days overtime starts after the configured full day, for example 480 minutes.
        var overtimeAfter = isOff ? 0 : settings.FullDayMinutes;

        // The first call of the day inserts a row with check-in and check-out both at now and zero
        // worked. Later calls only move the check-out and recompute worked and overtime from the
        // stored check-in, so status and lateness stay as first recorded. Example: in at 08:50, a
        // call at 18:20 gives 570 worked and 90 overtime. The WHERE clause skips rows whose Source
        // is not 1, such as manual marks. RETURNING (xmax = 0) is true for a fresh insert and
        // false for an update.
        var insertedObj = await ScalarAsync(
            """
            INSERT INTO attendances
                ("Id","BusinessId","EmployeeId","Date","Status","CheckIn","CheckOut",
                 "WorkedMinutes","LateMinutes","OvertimeMinutes","Source","CreatedAtUtc","CreatedByUserId")
            VALUES (@id,@biz,@emp,@date,@status,@now,@now,0,@late,0,1,@utc,@user)
            ON CONFLICT ("BusinessId","EmployeeId","Date") DO UPDATE SET
                "CheckOut"        = @now,
                "WorkedMinutes"   = GREATEST(0, (EXTRACT(EPOCH FROM (@now - COALESCE(attendances."CheckIn", @now))) / 60)::int),
                "OvertimeMinutes" = GREATEST(0, (EXTRACT(EPOCH FROM (@now - COALESCE(attendances."CheckIn", @now))) / 60)::int - @overtimeAfter),
                "UpdatedAtUtc"    = @utc
            WHERE attendances."Source" = 1
            RETURNING (xmax = 0)
            """, ct,
            new NpgsqlParameter("id", Guid.CreateVersion7()),
            new NpgsqlParameter("biz", db.CurrentBusinessId),
            new NpgsqlParameter("emp", eid.Value),
            new NpgsqlParameter("date", NpgsqlTypes.NpgsqlDbType.Date) { Value = today },
            new NpgsqlParameter("status", (int)status),
            new NpgsqlParameter("now", NpgsqlTypes.NpgsqlDbType.Time) { Value = now },
            new NpgsqlParameter("late", late),
            new NpgsqlParameter("overtimeAfter", overtimeAfter),
            new NpgsqlParameter("utc", DateTimeOffset.UtcNow),
            new NpgsqlParameter("user", user.UserId));
        // When the conflict row was skipped by the Source filter, no row is returned, ScalarAsync
        // yields null and the caller gets the no-op result.
        if (insertedObj is not bool inserted) return noop;

        // The second flag tells the caller whether this was the first punch of the day (true) or a
        // repeat that moved the check-out (false).
        return new SelfCheckInResult(true, inserted, today, now, now);
    }

    // ---------- bulk (roll-call sheet) ----------

    // Saves a whole roll-call sheet in one round trip: the rows travel as parallel arrays and the
    // server expands them with unnest(...). Upsert on the unique (BusinessId,EmployeeId,Date) index,
    // so re-saving the same day updates rather than duplicates, and the whole batch either lands or
    // doesn't. Every value is parameterised; the statement text never carries user input.
    //
    // Source is reset to Manual on purpose: the sheet is explicit human work, even when a row is an
    // auto check-in being corrected.
    public async Task<Result<int>> MarkBulkAsync(MarkAttendanceBulk input, CancellationToken ct)
    {
        // An empty sheet is a success that writes nothing and leaves the cache untouched.
        if (input.Rows.Count == 0) return Result.Success(0);
        // The cap is checked on the raw count, before duplicates and bad rows are dropped.
        if (input.Rows.Count > 500) return Error.Validation("Too many rows in one request.");

        var settings = await GetSettingsAsync(ct);
        // A repeated employee keeps the last entry, so the unique index upsert never sees two rows
        // for the same key in one statement (which Postgres rejects).
        var rows = new Dictionary<Guid, MarkAttendanceBulkRow>(input.Rows.Count);
        foreach (var row in input.Rows)
        {
            // A punch-out before the punch-in is skipped rather than saved.
            if (row.CheckIn is { } checkIn && row.CheckOut is { } checkOut && checkOut < checkIn) continue;
            // Keying by employee id is what makes the last entry win: a second row for the same
            // employee overwrites the first.
            rows[row.EmployeeId] = row;
        }
        // Every row may have been skipped for reversed times, in which case nothing is sent.
        if (rows.Count == 0) return Result.Success(0);

        // The bulk path would otherwise write an attendance row for any employee id in the tenant,
        // bypassing the branch scope. The set is already deduped, so a shortfall means an id lies
        // outside the caller's visible set.
        if (db.HrBranchScope.HasValue)
        {
            var wanted = rows.Keys.ToList();
            // The count relies on the Employees query honouring the branch scope; for example
            // three wanted ids with only two visible rejects the whole sheet instead of saving
            // part of it.
            var visible = await db.Employees.CountAsync(e => wanted.Contains(e.Id), ct);
            if (visible != wanted.Count)
                return Error.NotFound("One or more employees are not in your branch.");
        }

        // The eight arrays are filled in one pass with a shared index, so position i in each
        // describes the same row, which unnest relies on to rebuild rows.
        var n = rows.Count;
        var ids = new Guid[n];
        var emps = new Guid[n];
        var statuses = new int[n];
        var cis = new TimeOnly?[n];
        var cos = new TimeOnly?[n];
        var worked = new int[n];
        var late = new int[n];
        var overtime = new int[n];
        var i = 0;
        foreach (var row in rows.Values)
        {
            // Each row gets the same derivation as a single mark, so sheet and single entries
            // agree for equal inputs.
            var (w, l, o) = Derive(row.Status, row.CheckIn, row.CheckOut, settings);
            ids[i] = Guid.CreateVersion7();
            emps[i] = row.EmployeeId;
            statuses[i] = (int)row.Status;
            cis[i] = row.CheckIn;
            cos[i] = row.CheckOut;
            worked[i] = w; late[i] = l; overtime[i] = o;
            i++;
        }

        // The join on employees drops any id from outside the tenant (or deleted), while the batch
        // still upserts the ones that remain. Identifiers are quoted because the columns keep the
        // PascalCase property names.
        var affected = await NonQueryAsync(
            """
            INSERT INTO attendances
                ("Id","BusinessId","EmployeeId","Date","Status","CheckIn","CheckOut",
                 "WorkedMinutes","LateMinutes","OvertimeMinutes","Source","CreatedAtUtc","CreatedByUserId")
            SELECT r.id, @biz, e."Id", @date, r.status, r.checkin, r.checkout,
                   r.worked, r.late, r.overtime, 0, @utc, @user
            FROM unnest(@ids, @emps, @statuses, @checkins, @checkouts, @worked, @late, @overtime)
                 AS r(id, emp, status, checkin, checkout, worked, late, overtime)
            JOIN employees e ON e."Id" = r.emp AND e."BusinessId" = @biz AND e."IsDeleted" = false
            ON CONFLICT ("BusinessId","EmployeeId","Date") DO UPDATE SET
                "Status"          = EXCLUDED."Status",
                "CheckIn"         = EXCLUDED."CheckIn",
                "CheckOut"        = EXCLUDED."CheckOut",
                "WorkedMinutes"   = EXCLUDED."WorkedMinutes",
                "LateMinutes"     = EXCLUDED."LateMinutes",
                "OvertimeMinutes" = EXCLUDED."OvertimeMinutes",
                "Source"          = 0,
                "UpdatedAtUtc"    = @utc,
                "UpdatedByUserId" = @user
            """, ct,
            new NpgsqlParameter("biz", db.CurrentBusinessId),
            new NpgsqlParameter("date", NpgsqlTypes.NpgsqlDbType.Date) { Value = input.Date },
            new NpgsqlParameter("utc", DateTimeOffset.UtcNow),
            new NpgsqlParameter("user", user.UserId),
            ArrayParam("ids", NpgsqlTypes.NpgsqlDbType.Uuid, ids),
            ArrayParam("emps", NpgsqlTypes.NpgsqlDbType.Uuid, emps),
            ArrayParam("statuses", NpgsqlTypes.NpgsqlDbType.Integer, statuses),
            ArrayParam("checkins", NpgsqlTypes.NpgsqlDbType.Time, cis),
            ArrayParam("checkouts", NpgsqlTypes.NpgsqlDbType.Time, cos),
            ArrayParam("worked", NpgsqlTypes.NpgsqlDbType.Integer, worked),
            ArrayParam("late", NpgsqlTypes.NpgsqlDbType.Integer, late),
            ArrayParam("overtime", NpgsqlTypes.NpgsqlDbType.Integer, overtime));
        // affected counts inserted plus updated rows; rows dropped by the employee join count for
        // nothing, and a zero count skips invalidation.
        if (affected > 0) await InvalidateReadModelsAsync(ct);
        return Result.Success(affected);
    }

    // ADO.NET against the context's open connection (shared with any active ambient transaction).
    private async Task<NpgsqlCommand> CommandAsync(
        string sql, NpgsqlParameter[] parameters, CancellationToken ct)
    {
        // The connection belongs to the context; it is opened only if closed and these helpers
        // never close it.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync(ct);
        var cmd = (NpgsqlCommand)connection.CreateCommand();
        cmd.CommandText = sql;
        // Attaching EF's current transaction makes the raw statement commit or roll back with the
        // rest of the unit of work.
        if (db.Database.CurrentTransaction is { } tx) cmd.Transaction = (NpgsqlTransaction)tx.GetDbTransaction();
        cmd.Parameters.AddRange(parameters);
        return cmd;
    }

    // Scalar read — null maps to DBNull in ADO.NET; hand back null instead.
    private async Task<object?> ScalarAsync(string sql, CancellationToken ct, params NpgsqlParameter[] parameters)
    {
        // The command is disposed after execution; its parameters are the ones passed in, so each
        // parameter set is used once.
        await using var cmd = await CommandAsync(sql, parameters, ct);
        var result = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalar returns the first column of the first row, null when no row comes back and
        // DBNull for a SQL null; both end up as null here.
        return result is DBNull ? null : result;
    }

    private async Task<int> NonQueryAsync(string sql, CancellationToken ct, params NpgsqlParameter[] parameters)
    {
        await using var cmd = await CommandAsync(sql, parameters, ct);
        // Returns the driver's affected-row count, which for an upsert includes both inserts and
        // updates.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    // Nullable time-of-day parameter (DBNull for a cleared punch-out).
    private static NpgsqlParameter TimeParam(string name, TimeOnly? value) =>
        new(name, NpgsqlTypes.NpgsqlDbType.Time) { Value = value.HasValue ? value.Value : DBNull.Value };

    // 1-D Postgres array parameter for the bulk unnest.
    private static NpgsqlParameter ArrayParam(string name, NpgsqlTypes.NpgsqlDbType element, object values) =>
        new(name, NpgsqlTypes.NpgsqlDbType.Array | element) { Value = values };

    // Dropping the tenant's cache version invalidates every cached read model at once.
    private Task InvalidateReadModelsAsync(CancellationToken ct) =>
        cache.RemoveAsync(TenantCacheKeys.Version(db.CurrentBusinessId), ct);

    // ---------- reports ----------

    public async Task<IReadOnlyList<AttendanceDto>> ListAsync(
        DateOnly from, DateOnly to, Guid? employeeId, CancellationToken ct)
    {
        // Both ends are inclusive and the range is not swapped, so a from after to returns an
        // empty list.
        var query = db.Attendances.AsNoTracking().Where(a => a.Date >= from && a.Date <= to);
        if (employeeId is { } eid) query = query.Where(a => a.EmployeeId == eid);
        // Sorted only by date, newest first; rows sharing a date come back in no defined order.
        return await query.OrderByDescending(a => a.Date)
            .Select(a => new AttendanceDto(
                a.Id, a.EmployeeId, a.Date, a.Status, a.CheckIn, a.CheckOut,
                a.WorkedMinutes, a.LateMinutes, a.OvertimeMinutes, a.Source, a.Note))
            .ToListAsync(ct);
    }

    public async Task<AttendanceSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected, so (10th, 1st) reports the 1st to the
        // 10th.
        if (to < from) (from, to) = (to, from);
        var settings = await GetSettingsAsync(ct);

        // Only active employees appear, ordered by name; attendance of inactive employees is
        // aggregated below but never shown.
        var employees = await db.Employees.AsNoTracking()
            .Where(e => e.IsActive).OrderBy(e => e.FullName)
            .Select(e => new { e.Id, e.FullName, e.Code, e.Designation })
            .ToListAsync(ct);

        // All counts and sums are computed in the database, one group per employee, then keyed by
        // employee id for the join in memory.
        var agg = await db.Attendances.AsNoTracking()
            .Where(a => a.Date >= from && a.Date <= to)
            .GroupBy(a => a.EmployeeId)
            .Select(g => new
            {
                EmployeeId = g.Key,
                Present = g.Count(a => a.Status == AttendanceStatus.Present),
                Half = g.Count(a => a.Status == AttendanceStatus.HalfDay),
                Absent = g.Count(a => a.Status == AttendanceStatus.Absent),
                Leave = g.Count(a => a.Status == AttendanceStatus.Leave),
                Holiday = g.Count(a => a.Status == AttendanceStatus.Holiday),
                LateCount = g.Count(a => a.LateMinutes > 0),
                LateMinutes = g.Sum(a => a.LateMinutes),
                Worked = g.Sum(a => a.WorkedMinutes),
                Overtime = g.Sum(a => a.OvertimeMinutes)
            }).ToDictionaryAsync(x => x.EmployeeId, ct);

        // For example 1st to 7th with one weekly off day inside gives 6 working days, the same
        // figure on every row.
        var workingDays = WorkingDaysBetween(from, to, settings.WeeklyOffDays);
        var rows = employees.Select(e =>
        {
            // An employee with no attendance in the range gets a null aggregate, so each count
            // falls back to 0.
            agg.TryGetValue(e.Id, out var a);
            return new AttendanceSummaryRow(
                e.Id, e.FullName, e.Code, e.Designation,
                a?.Present ?? 0, a?.Half ?? 0, a?.Absent ?? 0, a?.Leave ?? 0, a?.Holiday ?? 0,
                a?.LateCount ?? 0, a?.LateMinutes ?? 0, a?.Worked ?? 0, a?.Overtime ?? 0, workingDays);
        }).ToList();

        return new AttendanceSummaryDto(from, to, workingDays, rows);
    }

    // ---------- self-service ----------

    public async Task<MyAttendanceDto> MineAsync(CancellationToken ct)
    {
        // The caller is matched to an active employee the same way as in self check-in; no match
        // returns an empty dashboard dated by UTC.
        var me = await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == user.UserId && e.IsActive)
            .Select(e => new { e.Id, e.FullName })
            .FirstOrDefaultAsync(ct);
        if (me is null)
            return new MyAttendanceDto(
                false, null, DateOnly.FromDateTime(DateTime.UtcNow), false, false,
                null, null, null, 0, 0, 0, false, 0, 0, 0, 0, 0, 0);

        // "Today" is the business date, not the server's (UTC) or the browser's.
        var (today, _) = await BusinessClock.TodayAsync(db, ct);
        // Figures cover the current month to date, from the 1st through the business's today, both
        // inclusive.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var settings = await GetSettingsAsync(ct);

        var marks = await db.Attendances.AsNoTracking()
            .Where(a => a.EmployeeId == me.Id && a.Date >= monthStart && a.Date <= today)
            .Select(a => new
            {
                a.Date, a.Status, a.CheckIn, a.CheckOut, a.WorkedMinutes, a.LateMinutes, a.OvertimeMinutes, a.Source
            }).ToListAsync(ct);
        // The unique per-day index means at most one mark can match today.
        var todayMark = marks.FirstOrDefault(a => a.Date == today);

        // Only Present, HalfDay, Absent and Leave days are counted here; holiday rows are loaded
        // but not tallied.
        return new MyAttendanceDto(
            true, me.FullName, today,
            settings.WeeklyOffDays.Contains(today.DayOfWeek), settings.AutoAttendance,
            todayMark?.Status, todayMark?.CheckIn, todayMark?.CheckOut,
            todayMark?.WorkedMinutes ?? 0, todayMark?.LateMinutes ?? 0, todayMark?.OvertimeMinutes ?? 0,
            todayMark?.Source == AttendanceSource.SelfCheckIn,
            marks.Count(a => a.Status == AttendanceStatus.Present),
            marks.Count(a => a.Status == AttendanceStatus.HalfDay),
            marks.Count(a => a.Status == AttendanceStatus.Absent),
            marks.Count(a => a.Status == AttendanceStatus.Leave),
            marks.Count(a => a.LateMinutes > 0),
            WorkingDaysBetween(monthStart, today, settings.WeeklyOffDays));
    }

    public async Task<AttendanceTodayDto> TodayAsync(CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(db, ct);
        var settings = await GetSettingsAsync(ct);

        var employees = await db.Employees.AsNoTracking()
            .Where(e => e.IsActive).OrderBy(e => e.FullName)
            .Select(e => new { e.Id, e.FullName, e.Designation }).ToListAsync(ct);
        // Keyed by employee id; the unique per-day index keeps the key distinct within the
        // business, and marks of inactive employees are ignored.
        var marks = await db.Attendances.AsNoTracking()
            .Where(a => a.Date == today)
            .Select(a => new
            {
                a.EmployeeId, a.Status, a.CheckIn, a.CheckOut, a.WorkedMinutes, a.LateMinutes, a.Source
            }).ToDictionaryAsync(a => a.EmployeeId, ct);

        var isOff = settings.WeeklyOffDays.Contains(today.DayOfWeek);
        var rows = employees.Select(e =>
        {
            marks.TryGetValue(e.Id, out var a);
            return new AttendanceTodayRow(
                e.Id, e.FullName, e.Designation, a?.Status, a?.CheckIn, a?.CheckOut,
                a?.WorkedMinutes ?? 0, a?.LateMinutes ?? 0,
                a?.Source == AttendanceSource.SelfCheckIn);
        }).ToList();

        // Present includes half days; the total is the number of active employees, whether marked
        // or not.
        return new AttendanceTodayDto(
            today, isOff,
            rows.Count(r => r.Status is AttendanceStatus.Present or AttendanceStatus.HalfDay),
            rows.Count(r => r.LateMinutes > 0),
            rows.Count(r => r.Status == AttendanceStatus.Absent),
            rows.Count(r => r.Status == AttendanceStatus.Leave),
            rows.Count, rows);
    }

    // ---------- helpers ----------

    // Counts the days in [from, to] that are not weekly offs.
    internal static int WorkingDaysBetween(DateOnly from, DateOnly to, IReadOnlyList<DayOfWeek> weeklyOff)
    {
        // A set makes each lookup cheap and ignores repeated days in the list.
        var off = weeklyOff.ToHashSet();
        var days = 0;
        // Both ends are inclusive, so from equal to to counts one day at most, and from after to
        // counts none.
        for (var day = from; day <= to; day = day.AddDays(1))
            if (!off.Contains(day.DayOfWeek)) days++;
        return days;
    }

    /// <summary>
    /// bool.TryParse accepts "true" and "false" in any letter case, matching what
    /// UpdateSettingsAsync writes.
    /// </summary>
    private static bool Bool(IReadOnlyDictionary<string, string> bag, string key, bool fallback) =>
        bag.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// Invariant parsing keeps a stored "480" readable under any server culture.
    /// </summary>
    private static int Int(IReadOnlyDictionary<string, string> bag, string key, int fallback) =>
        bag.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// NumberStyles.Any also accepts signs, separators and currency symbols, so forms like "1,000"
    /// still parse.
    /// </summary>
    private static decimal Dec(IReadOnlyDictionary<string, string> bag, string key, decimal fallback) =>
        bag.TryGetValue(key, out var v) && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// Accepts the HH:mm text written by UpdateSettingsAsync; anything unparsable falls back to the
    /// default time.
    /// </summary>
    private static TimeOnly Time(IReadOnlyDictionary<string, string> bag, string key, TimeOnly fallback) =>
        bag.TryGetValue(key, out var v) && TimeOnly.TryParse(v, CultureInfo.InvariantCulture, out var t) ? t : fallback;
}
