using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Day to day pay — a bonus, an incentive, a deduction — recorded against one employee. A one-off entry
/// posts its own voucher the day it's made; an entry settled across runs is left for payroll to pick up.
/// </summary>
public sealed class EmployeePayService : IEmployeePayService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    // Sets the branch a one-off entry's voucher is posted against.
    private readonly IBranchAccess _branch;

    const string SalaryExpenseCode = "6300";

    public EmployeePayService(AppDbContext db, INumberingService numbering, IJournalService journal, IBranchAccess branch)
    {
        _branch = branch;
        _db = db;
        _numbering = numbering;
        _journal = journal;
    }

    public async Task<PagedResult<EmployeePayDto>> ListAsync(PageRequest page, Guid? employeeId, CancellationToken ct)
    {
        var q = _db.EmployeePayAdjustments.AsNoTracking().AsQueryable();
        if (employeeId is not null)
            q = q.Where(a => a.EmployeeId == employeeId.Value);

        // One query for the whole entry list — the entry itself, who it's for and the account it was
        // paid from, each joined on.
        var query = q
            .Join(_db.Employees, a => a.EmployeeId, e => e.Id,
                (a, e) => new { a, EmployeeName = e.FullName })
            .GroupJoin(_db.FinancialAccounts, x => x.a.FinancialAccountId, f => (Guid?)f.Id,
                (x, accts) => new { x.a, x.EmployeeName, AccountName = accts.Select(f => f.Name).FirstOrDefault() })
            .OrderByDescending(x => x.a.Date)
            .Select(x => new EmployeePayDto(x.a.Id, x.a.Number, x.a.EmployeeId, x.EmployeeName, x.a.Kind, x.a.Date,
                x.a.Amount, x.a.IsEarning, x.a.Settlement, x.a.FinancialAccountId, x.AccountName, x.a.Note,
                x.a.PayslipId, x.a.CreatedAtUtc));

        var total = await query.CountAsync(ct);
        var rows = await query.Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new PagedResult<EmployeePayDto>(rows, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<EmployeePaySummaryDto> SummaryAsync(Guid? employeeId, CancellationToken ct)
    {
        var q = _db.EmployeePayAdjustments.AsNoTracking().AsQueryable();
        if (employeeId is not null)
            q = q.Where(a => a.EmployeeId == employeeId.Value);

        // Grouping happens in the database; only one row per settlement and kind pair comes back,
        // and the totals are split in memory.
        var groups = await q
            .GroupBy(a => new { a.Settlement, a.Kind })
            .Select(g => new { g.Key.Settlement, g.Key.Kind, Amount = g.Sum(a => a.Amount), Count = g.Count() })
            .ToListAsync(ct);

        // Deductions are kept out of both earning totals whatever their settlement, so every
        // deduction lands only in the deductions figure; the count still covers all entries,
        // deductions included.
        decimal acrossRuns = groups.Where(g => g.Settlement == PayAdjustmentSettlement.WithPayroll && g.Kind != EmployeePayKind.Deduction).Sum(g => g.Amount);
        decimal oneOffs = groups.Where(g => g.Settlement == PayAdjustmentSettlement.PayNow && g.Kind != EmployeePayKind.Deduction).Sum(g => g.Amount);
        decimal deductions = groups.Where(g => g.Kind == EmployeePayKind.Deduction).Sum(g => g.Amount);

        return new EmployeePaySummaryDto(oneOffs, acrossRuns, deductions,
            groups.Sum(g => g.Count));
    }

    /// <summary>
    /// The idempotency check runs inside the transaction, so a repeated ClientRef under "hr.pay"
    /// and the entry it guards commit or roll back together.
    /// </summary>
    public async Task<Result<EmployeePayDto>> CreateAsync(CreateEmployeePay input, CancellationToken ct) =>
        await UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "hr.pay",
                t => CreateCoreAsync(input, t), token), ct);

    async Task<Result<EmployeePayDto>> CreateCoreAsync(CreateEmployeePay input, CancellationToken ct)
    {
        if (input.Amount <= 0)
            return Error.Validation("Amount must be more than zero.");
        // Checked before the employee is loaded, so an out-of-range percentage fails without a
        // database read.
        if (input.IsPercentageOfBase && input.Amount > 100)
            return Error.Validation("A percentage of basic pay can't be more than 100%.");

        var employee = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == input.EmployeeId, ct);
        if (employee is null)
            return Error.NotFound("Employee not found.");
        // A percentage is of the month's basic, and a day-wager has no monthly one — settling one off
        // that would quietly come out as nothing.
        if (input.IsPercentageOfBase && employee.PayType != PayType.Monthly)
            return Error.Validation("A percentage of basic is not available for day-wage or piece staff. Enter an amount, or add it on the payslip.");
        // Inactive staff are refused unless the caller passes AllowInactive.
        if (!employee.IsActive && !input.AllowInactive)
            return Error.Validation("This employee is no longer active.");

        // A percentage is of BaseSalary and rounds half away from zero to 2 places: 12.5% of
        // 3,333.33 is 416.66625, stored as 416.67. A fixed amount is rounded the same way, so
        // 10.005 becomes 10.01.
        var amount = input.IsPercentageOfBase
            ? Math.Round(employee.BaseSalary * input.Amount / 100m, 2, MidpointRounding.AwayFromZero)
            : Math.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        // This still catches a percentage of a zero basic salary, and a fixed amount below 0.005
        // that rounds down to 0.00.
        if (amount <= 0)
            return Error.Validation("That works out to nothing — set a basic salary first, or enter an amount.");

        var entry = new EmployeePayAdjustment
        {
            Number = await _numbering.NextAsync("EPY", input.Date, ct),
            EmployeeId = employee.Id,
            Kind = input.Kind,
            Date = input.Date,
            Amount = amount,
            Settlement = input.Settlement,
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
        };

        string? accountName = null;

        if (input.Settlement == PayAdjustmentSettlement.PayNow)
        {
            // It goes out, or comes back in, the moment it's recorded — so the account is needed now, and
            // a voucher is posted against it.
            var accountResult = await FinancialAccountResolver.ResolveForCallerAsync(_db, _branch, input.FinancialAccountId, ct);
            if (accountResult.IsFailure)
                return accountResult.Error;
            var account = accountResult.Value;

            var salaryExpense = await ResolveOrCreateSalaryExpenseAsync(ct);

            entry.FinancialAccountId = account.Id;
            accountName = account.Name;

            // An earning is an expense and comes out of the account; a deduction is money recovered from
            // the staff member, which reduces the expense and comes back in.
            JournalLineInput[] lines = !entry.IsEarning
                ? [
                    new JournalLineInput(account.LedgerAccountId, Debit: amount, Credit: 0, Memo: $"Recovered into {account.Name}"),
                    new JournalLineInput(salaryExpense, Debit: 0, Credit: amount, Memo: $"{KindLabel(entry.Kind)}: {employee.FullName}")]
                : [
                    new JournalLineInput(salaryExpense, Debit: amount, Credit: 0, Memo: $"{KindLabel(entry.Kind)}: {employee.FullName}"),
                    new JournalLineInput(account.LedgerAccountId, Debit: 0, Credit: amount, Memo: $"Paid from {account.Name}")];

            _db.EmployeePayAdjustments.Add(entry);

            // Posted against the employee's own branch, or the default branch where the employee has none.
            _branch.PostingBranchId = employee.BranchId ?? await _branch.DefaultBranchIdAsync(ct);

            // The entry is added before posting so the voucher can carry entry.Id as its source
            // reference; if posting fails the method returns before SaveChangesAsync, and the
            // surrounding transaction leaves nothing behind.
            var posted = await _journal.PostAsync(
                input.Date, JournalSource.Manual, null, entry.Id,
                $"{KindLabel(entry.Kind)} {entry.Number} — {employee.FullName}", lines, ct);
            if (posted.IsFailure)
                return posted.Error;

            // The cached balance moves the same way as the voucher's account line: an earning
            // credits the account and lowers it, a deduction debits it and raises it. A 250.00
            // bonus takes 250.00 off; a 250.00 deduction adds 250.00 back.
            account.CurrentBalance += entry.IsEarning ? -amount : amount;
        }
        else
        {
            // Across runs: nothing is paid out yet, so there's no account and no voucher — payroll picks
            // it up in a later run.
            _db.EmployeePayAdjustments.Add(entry);
        }

        await _db.SaveChangesAsync(ct);

        return Result.Success(new EmployeePayDto(entry.Id, entry.Number, employee.Id, employee.FullName, entry.Kind,
            entry.Date, entry.Amount, entry.IsEarning, entry.Settlement, entry.FinancialAccountId, accountName,
            entry.Note, entry.PayslipId, entry.CreatedAtUtc));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // Loaded tracked, since Remove needs a tracked entity.
        var entry = await _db.EmployeePayAdjustments.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (entry is null)
            return Result.Failure(Error.NotFound("Entry not found."));

        // Once a run has picked it up it belongs to a payslip; the corrective route is taking the
        // payslip line back off.
        if (entry.PayslipId is not null)
            return Result.Failure(Error.Conflict("A payroll run has already picked this up. Remove the line from the run instead."));

        // One-off entries already moved cash and posted a voucher on the day they were made, so they
        // are corrected with an opposite entry rather than deleted.
        if (entry.Settlement == PayAdjustmentSettlement.PayNow)
            return Result.Failure(Error.Conflict("This was already paid out, so it can't be deleted. Record an opposite entry to correct it."));

        // Only an across-runs entry that no payslip has picked up gets this far, so nothing was
        // posted and nothing needs reversing.
        _db.EmployeePayAdjustments.Remove(entry);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Any kind not listed falls back to "Adjustment" instead of throwing.
    /// </summary>
    internal static string KindLabel(EmployeePayKind kind) => kind switch
    {
        EmployeePayKind.Bonus => "Bonus",
        EmployeePayKind.Incentive => "Incentive",
        EmployeePayKind.Commission => "Commission",
        EmployeePayKind.Overtime => "Overtime",
        EmployeePayKind.ExtraPay => "Extra pay",
        EmployeePayKind.Deduction => "Deduction",
        _ => "Adjustment",
    };

    /// <summary>
    /// Looks the salary expense account up by its code and creates it as a system expense account
    /// when it isn't there yet. The new account is only added to the context, so it is saved in the
    /// same SaveChangesAsync as the entry, and its Id is handed back before that save.
    /// </summary>
    async Task<Guid> ResolveOrCreateSalaryExpenseAsync(CancellationToken ct)
    {
        var id = await _db.Accounts
            .Where(a => a.Code == SalaryExpenseCode)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        if (id is not null)
            return id.Value;

        var account = new Account
        {
            Code = SalaryExpenseCode,
            Name = "Salary Expense",
            Type = AccountType.Expense,
            NormalBalance = NormalBalance.Debit,
            IsSystem = true,
            IsActive = true,
        };
        _db.Accounts.Add(account);
        return account.Id;
    }
}
