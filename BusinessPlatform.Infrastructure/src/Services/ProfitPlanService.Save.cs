using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Planning;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProfitPlanService : IProfitPlanService
{
    public async Task<Result<ProfitTargetDto>> SaveAsync(DateOnly month, Guid? branchId,
        SaveProfitTarget input, CancellationToken ct)
    {
        // The branch has to be in scope before the target is written to it
        var scope = await ScopeAsync(branchId, ct);
        if (scope.IsFailure)
        {
            return scope.Error;
        }

        var branch = scope.Value.BranchId;

        // The business's clock, never the server's: a target set in the small hours still belongs to today's month
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        if (CheckMonth(month, today) is { } monthProblem)
        {
            return monthProblem;
        }

        // Every target is keyed on the first of its month, so a month passed as the 17th still
        // finds and writes the same row.
        var first = new DateOnly(month.Year, month.Month, 1);
        var daysInMonth = DateTime.DaysInMonth(first.Year, first.Month);
        // Amounts are rounded before the range checks, so a target of 0.004 rounds to 0 and is
        // rejected as not above zero.
        var targetProfit = Math.Round(input.TargetProfit, 2, MidpointRounding.AwayFromZero);
        var expenseEstimate = input.ExpenseEstimate is { } expenses
            ? Math.Round(expenses, 2, MidpointRounding.AwayFromZero) : (decimal?)null;
        var marginPercent = input.MarginPercent is { } margin
            ? Math.Round(margin, 2, MidpointRounding.AwayFromZero) : (decimal?)null;

        if (targetProfit <= 0)
        {
            return Error.Validation("Set a profit target above zero.");
        }

        if (targetProfit > 1_000_000_000_000m)
        {
            return Error.Validation("That profit target is too large.");
        }

        if (expenseEstimate is < 0)
        {
            return Error.Validation("Monthly expenses can't be negative.");
        }

        if (expenseEstimate > 1_000_000_000_000m)
        {
            return Error.Validation("Those monthly expenses are too large.");
        }

        // Both ends are exclusive: exactly 0% or 100% is refused, and a missing margin skips the
        // check.
        if (marginPercent is { } m && (m <= 0 || m >= 100))
        {
            return Error.Validation("Margin must be between 0% and 100% of sales.");
        }

        // A null list means no closed days. Duplicates and order are removed, so the same days
        // always store the same way.
        var closed = (input.ClosedDays ?? []).Distinct().Order().ToList();
        if (closed.Any(day => day < 1 || day > daysInMonth))
        {
            return Error.Validation("A closed day must be a day of that month.");
        }

        var weeklyOff = await BusinessCalendar.WeeklyOffAsync(_db, ct);

        // You can't close every day you're open and still owe a daily number
        if (Enumerable.Range(1, daysInMonth).All(day => closed.Contains(day) ||
            weeklyOff.Contains(new DateOnly(first.Year, first.Month, day).DayOfWeek)))
        {
            return Error.Validation("The shop has to be open at least one day that month.");
        }

        // A blank note is stored as null, and the 500-character limit applies to the trimmed text.
        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        if (note is { Length: > 500 })
        {
            return Error.Validation("Keep the note under 500 characters.");
        }

        var target = await _db.ProfitTargets.FirstOrDefaultAsync(
            t => t.Month == first && t.BranchId == branch, ct);
        if (target is null)
        {
            target = new ProfitTarget { Month = first, BranchId = branch };
            target.Apply(targetProfit, marginPercent, expenseEstimate, closed, note);
            _db.ProfitTargets.Add(target);

            // Two managers saving the same month at the same instant both pass the lookup above; the second INSERT
            // collides with the unique index and belongs with the first rather than surfacing as a 500 that tells the
            // owner nothing
            var saved = false;
            try
            {
                await _db.SaveChangesAsync(ct);
                saved = true;
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
            {
            }

            if (!saved)
            {
                // The rejected entity is still tracked: left alone it would ride the next save out
                _db.Entry(target).State = EntityState.Detached;
                // This reads the row the other manager committed. Applying this input on top makes
                // the later save win rather than creating a second target.
                target = await _db.ProfitTargets.FirstAsync(
                    t => t.Month == first && t.BranchId == branch, ct);
                target.Apply(targetProfit, marginPercent, expenseEstimate, closed, note);
                await _db.SaveChangesAsync(ct);
            }
        }
        else
        {
            target.Apply(targetProfit, marginPercent, expenseEstimate, closed, note);
            await _db.SaveChangesAsync(ct);
        }

        return Result.Success(ToDto(target));
    }
}
