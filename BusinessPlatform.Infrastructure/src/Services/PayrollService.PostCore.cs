using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// HR payroll. A run is a draft; posting it is the one event that moves money — an accrual
/// journal. Whole-business only.
/// </summary>
public sealed partial class PayrollService : IPayrollService
{
    private async Task<Result<PayrollRunDto>> PostCoreAsync(Guid id, CancellationToken ct)
    {
        var wholeBusiness = WholeBusinessOnly();
        if (wholeBusiness.HasValue) return wholeBusiness.Value;

        var run = await _db.PayrollRuns.Include(r => r.Payslips).FirstOrDefaultAsync(r => r.Id == id, ct);
        if (run is null) return Error.NotFound("Payroll run not found.");
        if (run.Status != PayrollStatus.Draft) return Error.Conflict("Only a draft payroll run can be posted.");
        // A half-cent tolerance absorbs decimal rounding. A zero or negative total is rejected.
        if (run.TotalGross <= 0.005m) return Error.Validation("Payroll run has no payable amount.");

        // A deduction larger than the pay is not a deduction — it is a recovery in disguise.
        // Reject rather than silently move money.
        if (run.Payslips.Any(p => p.Net < -0.005m))
        {
            return Error.Validation(
                "A payslip's deductions are more than its pay. Reduce the deduction (or record the rest " +
                "as a separate recovery) before posting.");
        }

        // One entry per branch: each branch's people's gross hits that branch's salary expense, and
        // the deductions and net payable sit against their own accounts.
        var salaryExpense = await ResolveOrCreateAccountAsync("6300", "Salary Expense",
            AccountType.Expense, NormalBalance.Debit, ct);
        var payable = await ResolveOrCreateAccountAsync("2200", "Salary Payable", AccountType.Liability, NormalBalance.Credit, ct);

        // Distinct keeps the id list passed into the SQL IN clause short when an employee has
        // several payslips.
        var employeeIds = run.Payslips.Select(p => p.EmployeeId).Distinct().ToList();

        // Whose people these are, as of posting: mixed-branch runs split by branch below.
        var branchOf = await _db.Employees.AsNoTracking().IgnoreQueryFilters()
            .Where(e => e.BusinessId == run.BusinessId && employeeIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.BranchId, ct);
        var defaultBranch = await _branch.DefaultBranchIdAsync(ct);

        // Only recoveries tied to this run's payslips reduce expense and payable below.
        var slipIds = run.Payslips.Select(p => p.Id).ToList();

        // Pay already recovered against these payslips.
        var recoveredBySlip = await _db.EmployeePayAdjustments.AsNoTracking()
            .Where(a => a.PayslipId != null && slipIds.Contains(a.PayslipId!.Value) && a.Kind == EmployeePayKind.Deduction)
            .GroupBy(a => a.PayslipId!.Value)
            .Select(g => new { SlipId = g.Key, Amount = g.Sum(a => a.Amount) })
            .ToDictionaryAsync(x => x.SlipId, x => x.Amount, ct);

        // Payslips of an employee not found, or with no branch, fall under the default branch. A
        // branch whose adjusted gross is not above half a cent gets no entry, so its deductions
        // and net are not posted either.
        var groups = (from p in run.Payslips
                      group p by branchOf.TryGetValue(p.EmployeeId, out var b) ? b ?? defaultBranch : defaultBranch
                      into g
                      select (
                          BranchId: g.Key,
                          Gross: g.Sum(p => p.Gross),
                          Recovered: g.Sum(p => recoveredBySlip.GetValueOrDefault(p.Id, 0m)),
                          Deductions: g.Sum(p => p.Deduction),
                          // Net is already net of all adjustments; subtract the recoveries so the
                          // payable reflects what staff are actually owed.
                          Net: g.Sum(p => p.Net - recoveredBySlip.GetValueOrDefault(p.Id, 0m))))
                     .Where(g => g.Gross > 0.005m)
                     .ToList();

        // One deductions account for the whole run.
        Guid deductionsPayable = groups.Any(b => b.Deductions > 0.005m)
            ? await ResolveOrCreateAccountAsync("2220", "Payroll Deductions Payable", AccountType.Liability,
                NormalBalance.Credit, ct)
            : Guid.Empty;

        foreach (var branch in groups)
        {
            // This is set before each journal post so that branch's entry lands under its own
            // branch.
            _branch.PostingBranchId = branch.BranchId;

            // The expense is gross less fines, pay adjustments and recoveries. For example, a
            // branch gross of 1,000 with 50 recovered debits 950.
            var lines = new List<JournalLineInput>
            {
                new(salaryExpense, branch.Gross - branch.Recovered, 0m, null,
                    branch.Recovered > 0.005m
                        ? "Gross salary less fines and recoveries" : "Gross salary"),
            };
            // Lines under half a cent are left out rather than posted as zero amounts.
            if (branch.Deductions > 0.005m)
                lines.Add(new(deductionsPayable, 0m, branch.Deductions, null, "Deductions withheld from salary"));
            if (branch.Net > 0.005m)
                lines.Add(new(payable, 0m, branch.Net, null, "Net salary payable"));

            // Held in the payroll month.
            var posted = await _journal.PostAsync(new DateOnly(run.PeriodYear, run.PeriodMonth, 1),
                JournalSource.System, null, null,
                $"Payroll accrual {run.Number}", lines, ct);
            // Returning here skips SaveChangesAsync, so the run and its payslips stay in Draft.
            if (posted.IsFailure) return posted.Error!;
        }

        run.Status = PayrollStatus.Approved;
        foreach (var slip in run.Payslips) slip.Status = PayrollStatus.Approved;

        // Repairs run after the statuses change and before the save, so they see this run as
        // posted.
        var repaired = await RepairSalaryPayableSettlementAsync(false, ct);
        if (repaired.IsFailure) return repaired.Error!;

        // Status changes and legacy repairs are saved together in this single call.
        await _db.SaveChangesAsync(ct);
        return await GetAsync(run.Id, ct);
    }
}
