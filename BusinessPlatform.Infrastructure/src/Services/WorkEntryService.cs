/*
 * Records per-piece work quantities and keeps draft payslips in step with them. Listing reads the
 * entries, then batch-loads employee names and rates and the status of the run holding each linked
 * payslip. Create, update and delete each run in a database transaction. Update and delete first
 * go through DraftRunOrLockAsync, which locks the run and refuses the edit once the run has left
 * draft. After the changed or removed entry is saved, RefreshPiecesLineAsync re-sums the payslip's
 * quantities from the database and rewrites the pieces line and the lines computed from it, and a
 * second save stores them.
 */
using System.Globalization;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// "Work done" - a quantity a per-piece worker finished on a date. Changing or removing an entry
/// re-works the pieces line of the draft payroll run it is counted in. An entry counted in a run
/// that is past draft can no longer be changed.
/// </summary>
public sealed class WorkEntryService(AppDbContext db) : IWorkEntryService
{
    /// <summary>
    /// Upper bound that Validate accepts; zero, negative values and more than 4 decimal places are
    /// rejected there too.
    /// </summary>
    private const decimal MaxQuantity = 1_000_000m;

    public async Task<IReadOnlyList<WorkEntryDto>> ListAsync(
        DateOnly from, DateOnly to, Guid? employeeId, CancellationToken ct)
    {
        IQueryable<WorkEntry> query = db.WorkEntries.AsNoTracking()
            .Where(w => w.Date >= from && w.Date <= to);

        if (employeeId is { } id)
            query = query.Where(w => w.EmployeeId == id);

        // Ordered by date, then creation time, and capped at 2,000 rows, so a wide date range
        // returns only the earliest entries.
        List<WorkEntry> work = await query.OrderBy(w => w.Date).ThenBy(w => w.CreatedAtUtc)
            .Take(2_000).ToListAsync(ct);

        List<Guid> empIds = work.Select(w => w.EmployeeId).Distinct().ToList();

        // Names and rates are fetched in one query for the distinct employees in the page, not
        // once per entry.
        Dictionary<Guid, (Guid Id, string FullName, decimal BaseSalary)> emps = await db
            .EmployeesForDocuments.AsNoTracking()
            .Where(e => empIds.Contains(e.Id))
            .Select(e => new { e.Id, e.FullName, e.BaseSalary })
            .ToDictionaryAsync(e => e.Id, e => (e.Id, e.FullName, e.BaseSalary), ct);

        List<Guid> slipIds = work.Where(w => w.PayslipId is not null)
            .Select(w => w.PayslipId!.Value).Distinct().ToList();

        // Maps each linked payslip id to the status of the run that holds it; with no linked
        // entries the query is skipped and the map is empty.
        Dictionary<Guid, PayrollStatus> status = slipIds.Count == 0
            ? []
            : await db.PayrollRuns.AsNoTracking()
                .Where(r => r.Payslips.Any(p => slipIds.Contains(p.Id)))
                .SelectMany(r => r.Payslips.Where(p => slipIds.Contains(p.Id))
                    .Select(p => new { p.Id, r.Status }))
                .ToDictionaryAsync(x => x.Id, x => x.Status, ct);

        return work.Select(w =>
        {
            // If the employee row is not found, the tuple stays at its default, so the name
            // becomes "" and the rate 0, which makes the amount 0.
            emps.TryGetValue(w.EmployeeId, out (Guid Id, string FullName, decimal BaseSalary) employee);
            return ToDto(w, employee.FullName ?? "", employee.BaseSalary,
                w.PayslipId is not null
                && status.TryGetValue(w.PayslipId.Value, out PayrollStatus st)
                    ? st : null);
        }).ToList();
    }

    /// <summary>
    /// The create step runs through IdempotentAsync, keyed by the client's reference and
    /// "hr.work-entry", inside the transaction.
    /// </summary>
    public Task<Result<WorkEntryDto>> CreateAsync(CreateWorkEntry input, CancellationToken ct) =>
        db.InTransactionAsync(token =>
            db.IdempotentAsync(input.ClientRef, "hr.work-entry",
                              t => CreateCoreAsync(input, t), token), ct);

    private async Task<Result<WorkEntryDto>> CreateCoreAsync(CreateWorkEntry input, CancellationToken ct)
    {
        Error? bad = Validate(input.Quantity);
        if (bad is not null) return bad;

        Employee? employee = await db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == input.EmployeeId, ct);
        if (employee is null) return Error.NotFound("Employee not found.");
        if (!employee.IsActive) return Error.Validation("This employee is no longer active.");

        // The employee's BaseSalary is used as the rate per piece, so entries for other pay types
        // are refused.
        if (employee.PayType != PayType.PerPiece)
            return Error.Validation("Work done is recorded only for staff paid per piece.");

        if (employee.JoinDate is { } join && input.Date < join)
            return Error.Validation("The date is before this person joined.");
        if (employee.LeftOn is { } left && input.Date > left)
            return Error.Validation("The date is after this person's last working day.");

        (DateOnly today, _) = await BusinessClock.TodayAsync(db, ct);
        if (input.Date > today) return Error.Validation("The date cannot be in the future.");

        var entry = new WorkEntry
        {
            EmployeeId = employee.Id,
            Date = input.Date,
            Quantity = input.Quantity,
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim()
        };

        db.WorkEntries.Add(entry);
        await db.SaveChangesAsync(ct);

        // A new entry is not linked to any payslip, so it is passed with no run status and is not
        // shown as locked.
        return Result.Success(ToDto(entry, employee.FullName, employee.BaseSalary, null));
    }

    public Task<Result<WorkEntryDto>> UpdateAsync(
        Guid id, UpdateWorkEntry input, CancellationToken ct) =>
        db.InTransactionAsync(async token =>
        {
            Error? bad = Validate(input.Quantity);
            if (bad is not null) return bad;

            WorkEntry? entry = await db.WorkEntries
                .FirstOrDefaultAsync(w => w.Id == id, token);
            if (entry is null) return Error.NotFound("Entry not found.");

            // The lock and the draft check come before any change, so an entry in a posted run is
            // never modified.
            Result<PayrollRun?> run = await DraftRunOrLockAsync(entry, token);
            if (run.IsFailure) return run.Error!;

            entry.Quantity = input.Quantity;
            entry.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
            // Saved before the refresh because RefreshPiecesLineAsync sums quantities with a
            // database query; without this save the pieces line would use the old quantity.
            await db.SaveChangesAsync(token);

            if (run.Value is { } r)
            {
                await RefreshPiecesLineAsync(r, entry.PayslipId!.Value, token);
                await db.SaveChangesAsync(token);
            }

            // FirstAsync expects the employee row to exist and throws if it does not.
            Employee employee = await db.EmployeesForDocuments.AsNoTracking()
                .FirstAsync(e => e.Id == entry.EmployeeId, token);

            return Result.Success(ToDto(entry, employee.FullName, employee.BaseSalary,
                run.Value?.Status));
        }, ct);

    public Task<Result> DeleteAsync(Guid id, CancellationToken ct) =>
        db.InTransactionAsync(async token =>
        {
            WorkEntry? entry = await db.WorkEntries
                .FirstOrDefaultAsync(w => w.Id == id, token);
            if (entry is null) return Result.Failure(Error.NotFound("Entry not found."));

            Result<PayrollRun?> run = await DraftRunOrLockAsync(entry, token);
            if (run.IsFailure) return Result.Failure(run.Error!);

            // The payslip id is read before the entry is removed, because the refresh needs it
            // after removal.
            Guid? payslipId = entry.PayslipId;

            db.WorkEntries.Remove(entry);
            // The removal must be saved before the refresh so the summed quantity no longer counts
            // this entry.
            await db.SaveChangesAsync(token);

            if (run.Value is { } r)
            {
                await RefreshPiecesLineAsync(r, payslipId!.Value, token);
                await db.SaveChangesAsync(token);
            }

            return Result.Success();
        }, ct);

    /// <summary>
    /// Locks the run this entry's payslip belongs to, then reloads the entry and re-reads its
    /// payslip link under the lock. Returns the run only while it is still a draft; an entry that
    /// was moved meanwhile, or a run that has moved on, is a conflict.
    /// </summary>
    private async Task<Result<PayrollRun?>> DraftRunOrLockAsync(WorkEntry entry, CancellationToken ct)
    {
        // An entry that is not counted in any payslip can be changed freely, so it gets no run.
        if (entry.PayslipId is not { } payslipId)
            return Result.Success<PayrollRun?>(null);

        Guid? lockedRun = await db.Payslips.AsNoTracking().Where(p => p.Id == payslipId)
            .Select(p => p.PayrollRunId).FirstOrDefaultAsync(ct);

        if (lockedRun is not { } run)
            return Result.Success<PayrollRun?>(null);

        // Once the lock is held, the reload picks up any payslip link that a concurrent payroll
        // run changed before the lock was taken.
        await db.LockDocumentAsync("payroll-run", run, ct);
        await db.Entry(entry).ReloadAsync(ct);

        if (entry.PayslipId is not { } current)
            return Result.Success<PayrollRun?>(null);

        if (current != payslipId)
            return Error.Conflict("This work was just moved by a payroll run. Reload and try again.");

        // Loaded with tracking, together with its payslips and lines, because
        // RefreshPiecesLineAsync edits those lines and the caller saves them.
        PayrollRun? r = await db.PayrollRuns
            .Include(x => x.Payslips).ThenInclude(p => p.Lines)
            .FirstOrDefaultAsync(x => x.Id == run, ct);

        if (r is null) return Result.Success<PayrollRun?>(null);
        if (r.Status != PayrollStatus.Draft)
            return Error.Conflict("This work is already in a posted payroll and can no longer be changed.");

        return Result.Success(r)!;
    }

    /// <summary>
    /// A per-piece worker is paid the sum of their work counted on this payslip, times their rate.
    /// Re-worked whole from the entries, never as a delta, so it is exact at any rate however
    /// often it is edited. A payslip without a pieces line is left alone.
    /// </summary>
    private async Task RefreshPiecesLineAsync(
        PayrollRun run, Guid payslipId, CancellationToken ct)
    {
        // The payslip must be among the run's loaded payslips; this holds when the run came from
        // DraftRunOrLockAsync for that payslip's run.
        Payslip payslip = run.Payslips.First(p => p.Id == payslipId);
        // The pieces line is found by its name prefix, because its name carries the quantity and
        // rate and changes on every refresh.
        PayslipLine? line = payslip.Lines.FirstOrDefault(l =>
            l.ComponentName.StartsWith(PayrollService.PiecesLine + " (", StringComparison.Ordinal));

        if (line is null) return;

        Employee employee = await db.Employees.AsNoTracking()
            .Include(e => e.SalaryComponents)
            .FirstAsync(e => e.Id == payslip.EmployeeId, ct);

        decimal rate = employee.BaseSalary;

        decimal quantity = await db.WorkEntries
            .Where(w => w.PayslipId == payslipId)
            .SumAsync(w => (decimal?)w.Quantity, ct) ?? 0m;

        // Example: a quantity of 30 at a rate of 2.5 gives 75.00, and the line is renamed to show
        // "30 × 2.5".
        line.Amount = Math.Round(quantity * rate, 2, MidpointRounding.AwayFromZero);

        line.ComponentName =
            $"{PayrollService.PiecesLine} ({Num(quantity)} × {Num(rate)})";

        //   Anything computed from the wage must be re-worked from it whenever the wage changes.
        // These lines were saved against the old pieces wage, so left alone they would be wrong.
        // Only matched to a component that is itself defined off the base: a deduction someone
        // typed by hand is never guessed at.
        foreach (SalaryComponent component in employee.SalaryComponents
            .Where(c => c.IsPercentageOfBase))
        {
            PayslipLine? percentLine = payslip.Lines.FirstOrDefault(l =>
                l.ComponentName == component.Name && l.Type == component.Type);

            // Example: a 10% component on a pieces line of 75.00 gives 7.50.
            if (percentLine is not null)
                percentLine.Amount = Math.Round(line.Amount * component.Amount / 100m,
                    2, MidpointRounding.AwayFromZero);
        }

        // Lines that carry their own PercentOfBase are recomputed after the loop above, so a line
        // matched by both ends up with this value.
        foreach (PayslipLine percentLine in payslip.Lines.Where(l => l.PercentOfBase is not null))
            percentLine.Amount = Math.Round(line.Amount * percentLine.PercentOfBase!.Value
                                 / 100m, 2, MidpointRounding.AwayFromZero);

        // Called only after every line amount is set, so the run is retotalled from the final
        // values.
        PayrollService.Retotal(run);
    }

    /// <summary>"30" rather than "30.0000", and "0.5" rather than scientific notation.</summary>
    private static string Num(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static Error? Validate(decimal quantity)
    {
        if (quantity <= 0) return Error.Validation("Quantity must be more than zero.");
        if (quantity > MaxQuantity) return Error.Validation("That quantity looks wrong. Check it.");
        // Example: 0.00001 rounds to 0.0000, which differs from the input, so it is rejected; 2.5
        // passes.
        if (decimal.Round(quantity, 4) != quantity)
            return Error.Validation("Use at most 4 decimal places.");

        return null;
    }

    /// <summary>
    /// Locked is true only for a linked entry whose run status is known and not Draft. Example: a
    /// quantity of 12.5 at a rate of 3.333 gives 41.6625, shown as 41.66.
    /// </summary>
    private static WorkEntryDto ToDto(WorkEntry w, string name, decimal rate, PayrollStatus? runStatus) => new(
        w.Id, w.EmployeeId, name, w.Date, w.Quantity, w.Note,
        w.PayslipId, w.PayslipId is not null
                      && runStatus is not null && runStatus != PayrollStatus.Draft,
        rate, Math.Round(w.Quantity * rate, 2, MidpointRounding.AwayFromZero));
}
