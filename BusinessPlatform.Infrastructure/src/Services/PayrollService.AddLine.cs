using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    /// <summary>
    /// Appends an ad-hoc pay line, such as a one-off bonus, to a payslip on a draft run.
    /// A percentage of the basic is worked out from the payslip's basic lines for
    /// salaried staff, and from the base salary for everyone else.
    /// </summary>
    public async Task<Result<PayrollRunDto>> AddLineAsync(
        Guid runId, Guid payslipId, AddPayslipLine input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } denied)
        {
            return denied;
        }

        if (string.IsNullOrWhiteSpace(input.Name))
        {
            return Error.Validation("Give the amount a name (e.g. Eid bonus).");
        }
        if (input.Amount <= 0)
        {
            return Error.Validation("Amount must be positive.");
        }
        if (input.IsPercentageOfBase && input.Amount > 100)
        {
            return Error.Validation("A percentage of basic pay can't be more than 100%.");
        }

        var loaded = await LoadDraftAsync(runId, ct);
        if (loaded.IsFailure)
        {
            return loaded.Error!;
        }

        var run = loaded.Value;
        var slip = run.Payslips.FirstOrDefault(p => p.Id == payslipId);
        if (slip is null)
        {
            return Error.NotFound("Payslip not found on this run.");
        }

        // Query filters are bypassed, so the business has to be matched here explicitly.
        var employee = await _db.Employees.IgnoreQueryFilters()
            .AsNoTracking()
            .Where(e => e.BusinessId == _db.CurrentBusinessId && e.Id == slip.EmployeeId)
            .Select(e => new { e.BaseSalary, e.PayType })
            .FirstOrDefaultAsync(ct);

        // Monthly (salaried) staff take the basic from the payslip's basic lines. Everyone
        // else takes the base salary. A missing employee gives a basic of zero.
        var basicPay = employee is not null && employee.PayType is PayType.Monthly
            ? slip.Lines.Where(l => IsBasicLine(l.ComponentName)).Sum(l => l.Amount)
            : employee?.BaseSalary ?? 0m;

        // The result is rounded to cents with halves going up, e.g. 7.5% of 12,345.67 is 925.925,
        // which becomes 925.93.
        var amount = input.IsPercentageOfBase
            ? Math.Round(basicPay * input.Amount / 100m, 2, MidpointRounding.AwayFromZero)
            : input.Amount;

        // Fixed amounts were already checked as positive, so only a percentage of a zero basic, or
        // one that rounds to zero, fails here.
        if (amount <= 0)
        {
            return Error.Validation("That works out to nothing — set a basic salary first, or enter an amount.");
        }

        slip.Lines.Add(new PayslipLine
        {
            PayslipId = slip.Id,
            ComponentName = input.Name.Trim(),
            Type = input.Type,
            Amount = amount,
            PercentOfBase = input.IsPercentageOfBase && employee?.PayType == PayType.Monthly
                ? input.Amount
                : null,
        });

        // Totals are recomputed before saving so they are stored together with the new line.
        Retotal(run);

        var ok = await ConcurrencySafeSave.SaveGuardedAsync(_db, RaceMessage, ct);
        if (ok.IsFailure)
        {
            return ok.Error!;
        }

        // The run is read back so the caller gets the saved totals.
        return await GetAsync(runId, ct);
    }
}
