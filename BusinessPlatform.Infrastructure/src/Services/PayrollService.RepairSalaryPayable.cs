using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    /// <summary>
    /// Re-classify deductions withheld out of salary on payroll accrual journals. Where a
    /// non-draft run's accrual credited Salary Payable with more than the run's net pay, this
    /// posts a follow-up journal tied to the run that debits that gap to Salary Payable,
    /// credits the run's tracked salary adjustments (up to the gap) to Salary Expense and
    /// the rest to Payroll Deductions Payable. Idempotent: once a run is reclassified a
    /// rerun skips it.
    /// </summary>
    public async Task<Result> RepairSalaryPayableSettlementAsync(bool dryRun, CancellationToken ct)
    {
        var payableId = await _db.Accounts.AsNoTracking().Where(a => a.Code == "2200")
            .Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct);
        // Without the Salary Payable account there is nothing to measure or repair.
        if (payableId is null) return Result.Success();

        // A run counts as done once any journal is sourced to it. The follow-up below posts with
        // that source, so a rerun skips the run. The query stays deferred and becomes a subquery
        // of the runs query.
        var repairedRuns = _db.JournalEntries
            .Where(j => j.SourceDocumentType == AllocationTargetType.PayrollReclass)
            .Select(j => j.SourceDocumentId);

        // Summing the accrual's own credit to Salary Payable, rather than the run's totals,
        // measures what the accrual actually booked for each run.
        var accruals = await (from jl in _db.JournalLines.AsNoTracking()
                              join je in _db.JournalEntries.AsNoTracking() on jl.JournalEntryId equals je.Id
                              where jl.AccountId == payableId
                                    && je.SourceDocumentId != null
                                    && !je.IsReversal
                                    && je.Memo != null
                                    && je.Memo.StartsWith("Payroll accrual ")
                              group jl by je.Memo into g
                              select new { Memo = g.Key!, Credit = g.Sum(x => x.Credit - x.Debit) })
            .ToListAsync(ct);
        // If there are no accrual credits, no run can have a gap.
        if (accruals.Count == 0) return Result.Success();

        // The key is the memo text after the prefix, e.g. "Payroll accrual PR-7" becomes "PR-7".
        // Grouping by memo keeps the keys unique, so ToDictionary does not throw.
        var creditByNumber = accruals.ToDictionary(
            a => a.Memo["Payroll accrual ".Length..], a => a.Credit);
        var numbers = creditByNumber.Keys.ToList();

        var runs = await _db.PayrollRuns.AsNoTracking()
            .Where(r => r.Status != PayrollStatus.Draft)
            .Where(r => numbers.Contains(r.Number))
            .Where(r => !repairedRuns.Contains(r.Id))
            .Select(r => new { r.Id, r.Number, r.TotalNet, Slips = r.Payslips.Select(p => p.Id).ToList() })
            .ToListAsync(ct);

        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;

        foreach (var run in runs)
        {
            // Half-cent tolerance ignores rounding, e.g. a credit of 10,250.00 against a net of
            // 10,000.00 gives a gap of 250.00, but a gap of 0.004 is skipped.
            var gap = creditByNumber[run.Number] - run.TotalNet;
            if (gap <= 0.005m) continue;

            var tracked = await _db.EmployeePayAdjustments.AsNoTracking()
                .Where(a => a.PayslipId != null && run.Slips.Contains(a.PayslipId.Value))
                .Where(a => a.Kind == EmployeePayKind.Deduction)
                .SumAsync(a => (decimal?)a.Amount, ct) ?? 0m;
            // The amount is capped at the gap, e.g. tracked 300 with gap 250 sends 250 to expense
            // and nothing to deductions, while tracked 100 sends 100 and 150.
            var untracked = Math.Min(gap, tracked);

            // The single debit equals the sum of the credits added below, so the journal balances.
            var lines = new List<JournalLineInput>
            {
                new(payableId.Value, gap, 0m, null, "Deductions out of Salary Payable")
            };
            if (untracked > 0.005m)
                lines.Add(new JournalLineInput(
                    await ResolveOrCreateAccountAsync("6300", "Salary Expense", AccountType.Expense,
                        NormalBalance.Debit, ct),
                    0m, untracked, null, "Fines and recoveries"));
            if (gap - untracked > 0.005m)
                lines.Add(new JournalLineInput(
                    await ResolveOrCreateAccountAsync("2220", "Payroll Deductions Payable", AccountType.Liability,
                        NormalBalance.Credit, ct),
                    0m, gap - untracked, null, "Deductions withheld from salary"));

            var posted = await _journal.PostAsync(today, JournalSource.Auto,
                AllocationTargetType.PayrollReclass, run.Id,
                $"Payroll deductions reclassified — {run.Number}", lines, ct);
            // Processing stops at the first failure. Journals already posted for earlier runs
            // stay, and a rerun skips those runs.
            if (posted.IsFailure) return posted;
        }

        return Result.Success();
    }
}
