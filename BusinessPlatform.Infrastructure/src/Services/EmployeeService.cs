using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class EmployeeService(AppDbContext db, INumberingService numbering, IUserDirectory users, IBranchAccess branch) : IEmployeeService
{
    public async Task<EmployeeSummaryDto> SummaryAsync(CancellationToken ct)
    {
        var all = db.Employees.AsNoTracking();
        var count = await all.CountAsync(ct);
        var activeCount = await all.CountAsync(e => e.IsActive, ct);
        // Sum of salaried (monthly) base pay of the active team — labour cost per month.
        var monthly = await all.Where(e => e.IsActive && e.PayType == PayType.Monthly).SumAsync(e => (decimal?)e.BaseSalary, ct) ?? 0m;
        return new EmployeeSummaryDto(count, activeCount, monthly);
    }

    public async Task<PagedResult<EmployeeListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var q = db.Employees.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Every term adds its own filter, so a row must match all terms, each in either name
            // or code; backslash is the escape character in the patterns.
            foreach (var pat in SearchTerms.Patterns(page.Search))
                q = q.Where(e => EF.Functions.ILike(e.FullName, pat, "\\") || EF.Functions.ILike(e.Code, pat, "\\"));
        }
        var total = await q.CountAsync(ct);
        // Ordering by name keeps Skip/Take pages stable; the count above uses the same filters so
        // the total matches the pages.
        var items = await q.OrderBy(e => e.FullName).Skip(page.Skip).Take(page.NormalizedSize)
            .Select(e => new EmployeeListItem(e.Id, e.Code, e.FullName, e.Designation, e.BaseSalary, e.IsActive, e.AegisUserId != null, e.BranchId, e.PayType))
            .ToListAsync(ct);
        return new PagedResult<EmployeeListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<EmployeeDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var e = await db.Employees.AsNoTracking().Include(x => x.SalaryComponents).FirstOrDefaultAsync(x => x.Id == id, ct);
        return e is null ? Error.NotFound("Employee not found.") : Result.Success(ToDto(e));
    }

    public Task<Result<EmployeeDto>> CreateAsync(CreateEmployee input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<EmployeeDto>> CreateCoreAsync(CreateEmployee input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.FullName)) return Error.Validation("Employee name is required.");
        if (input.BaseSalary < 0) return Error.Validation("Base salary cannot be negative.");
        if (!Enum.IsDefined(input.PayType)) return Error.Validation("Unknown pay type.");
        if (input.AnnualLeaveDays is < 0) return Error.Validation("Annual leave days cannot be negative.");

        // Only an explicit pick can raise this conflict; an email match that is taken resolves to
        // no sign-in below instead.
        if (await IsUserTakenAsync(input.AegisUserId, null, ct))
            return Error.Conflict("That team member is already linked to another employee.");

        var aegisUserId = await ResolveSignInAsync(input.AegisUserId, input.Email, ct);

        // A branch manager's new employee always lands in that manager's own branch — users can't
        // pick (and so never leak) another branch's staff. The owner picks a branch explicitly.
        var branchResult = await BranchForAsync(input.BranchId, aegisUserId, ct);
        if (branchResult.IsFailure) return branchResult.Error!;

        var employee = new Employee
        {
            Code = string.IsNullOrWhiteSpace(input.Code) ? await numbering.NextAsync("EMP", DateOnly.FromDateTime(DateTime.UtcNow), ct) : input.Code.Trim(),
            FullName = input.FullName.Trim(),
            Designation = input.Designation,
            Phone = input.Phone,
            Email = input.Email,
            JoinDate = input.JoinDate,
            BaseSalary = input.BaseSalary,
            PayType = input.PayType,
            DisbursementAccountId = input.DisbursementAccountId,
            AegisUserId = aegisUserId,
            AnnualLeaveDays = input.AnnualLeaveDays,
            BranchId = branchResult.Value,
            IsActive = true,
        };
        AddComponents(employee, input.Components);
        db.Employees.Add(employee);
        // Create runs inside a transaction, so the numbering call and this save commit or roll
        // back together.
        await db.SaveChangesAsync(ct);
        return Result.Success(ToDto(employee));
    }

    public async Task<Result<EmployeeDto>> UpdateAsync(Guid id, UpdateEmployee input, CancellationToken ct)
    {
        var employee = await db.Employees.Include(x => x.SalaryComponents).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (employee is null) return Error.NotFound("Employee not found.");
        if (string.IsNullOrWhiteSpace(input.FullName)) return Error.Validation("Employee name is required.");
        if (input.BaseSalary < 0) return Error.Validation("Base salary cannot be negative.");
        // A null pay type means no change, so only a supplied value is checked.
        if (input.PayType is { } newPayType && !Enum.IsDefined(newPayType)) return Error.Validation("Unknown pay type.");
        if (input.AnnualLeaveDays is < 0) return Error.Validation("Annual leave days cannot be negative.");
        if (await IsUserTakenAsync(input.AegisUserId, id, ct))
            return Error.Conflict("That team member is already linked to another employee.");

        // Switching how they're paid while the pay amount stays the same is held while wages are
        // still unsettled: open work entries not yet on a payslip, or a payslip in a draft payroll
        // run. Changing the amount together with the pay type is allowed.
        var priceAmountUnchanged = input.BaseSalary == employee.BaseSalary;
        // The switch check compares against the stored salary before it is overwritten below, so
        // this must run before the assignments.
        if (input.PayType is { } targetPayType && targetPayType != employee.PayType && priceAmountUnchanged)
        {
            var hasOpenEntries = await db.WorkEntries.AnyAsync(w => w.EmployeeId == id && w.PayslipId == null, ct);
            // Status 0 is treated as a draft run here, so any payslip in such a run blocks the
            // pay-type switch.
            var hasDraftPayslip = await db.Payslips.AnyAsync(p => p.EmployeeId == id && p.PayrollRun.Status == 0, ct);
            if (hasOpenEntries || hasDraftPayslip)
                return Error.Validation("এই কর্মীর বেতনের ধরন বদলানো যাবে না: এখনও মজুরির হিসাব বাকি আছে (পাঠানো হয়নি এমন কাজের এন্ট্রি বা খসড়া পে-স্লিপ)। আগে পেরোল চালিয়ে শেষ করুন, অথবা একই সঙ্গে বেতনের অঙ্কও বদলান (যেমন মাসিক ৩০,০০০ থেকে প্রতি পিসে ১২)।");
        }

        employee.FullName = input.FullName.Trim();
        employee.Designation = input.Designation;
        employee.Phone = input.Phone;
        employee.Email = input.Email;
        employee.BaseSalary = input.BaseSalary;
        // Stays unchanged when no pay type is sent.
        if (input.PayType is { } payType) employee.PayType = payType;
        if (input.IsActive)
        {
            // Re-activating clears any prior departure date.
            employee.LeftOn = null;
        }
        else
        {
            // Deactivating records a last working day: an explicit date wins; otherwise today for
            // an active employee, or the already recorded date (falling back to today) for one
            // who is already inactive.
            var today = (await BusinessClock.TodayAsync(db, ct)).Item1;
            // Example: already inactive with LeftOn recorded as the 3rd and no date sent keeps the
            // 3rd; an active employee with no date sent gets today.
            var lastWorkingDay = input.LeftOn ?? (employee.IsActive ? today : employee.LeftOn ?? today);
            // Applies to an explicit date too, so a departure can't be scheduled ahead of time.
            if (lastWorkingDay > today)
                return Error.Validation("The last working day cannot be in the future.");
            if (employee.JoinDate is { } joined && lastWorkingDay < joined)
                return Error.Validation("The last working day cannot be before the join date.");
            employee.LeftOn = lastWorkingDay;
        }
        employee.IsActive = input.IsActive;
        // Unlike on create, the sign-in is taken as sent with no email lookup, and null clears the
        // link.
        employee.AegisUserId = input.AegisUserId;
        employee.AnnualLeaveDays = input.AnnualLeaveDays;
        // Only the owner can move an employee to another branch — a branch manager's own roster is fixed.
        // Null/empty means "no change" (a manager's edit form never sends a branch); a move must be to
        // an existing branch.
        if (input.BranchId is { } moveTo && moveTo != employee.BranchId)
        {
            // A non-null branch scope marks a branch manager; only the unscoped owner reaches the
            // existence check below.
            if (db.HrBranchScope is not null)
                return Error.Forbidden("Only the owner can move an employee to another branch.");
            var branchExists = await db.Branches.AnyAsync(b => b.Id == moveTo, ct);
            if (!branchExists) return Error.Validation("Unknown branch.");
            employee.BranchId = moveTo;
        }

        if (input.Components is not null) // null = leave the allowances untouched
        {
            // Allowances are replaced wholesale: the old rows are deleted and the collection
            // emptied before the new list is added, so the update never keeps or merges earlier
            // entries.
            db.SalaryComponents.RemoveRange(employee.SalaryComponents);
            employee.SalaryComponents.Clear();
            AddComponents(employee, input.Components);
        }
        await db.SaveChangesAsync(ct);
        return Result.Success(ToDto(employee));
    }

    public Task<Guid?> FindEmployeeIdForUserAsync(Guid userId, CancellationToken ct)
    {
        // An empty id can never match a real link, so no query is made.
        if (userId == Guid.Empty) return Task.FromResult<Guid?>(null);
        return db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == userId && e.IsActive)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Which Aegis account this employee signs in with — without duplicating one (a team
    /// member linked to two employees would split who sees their own pay). An explicit pick
    /// wins; otherwise a member account with that email; nobody when both are taken.
    /// </summary>
    private async Task<Guid?> ResolveSignInAsync(Guid? explicitUserId, string? email, CancellationToken ct)
    {
        // An empty Guid counts as no pick and falls through to the email lookup.
        if (explicitUserId is { } chosen && chosen != Guid.Empty) return chosen;
        if (string.IsNullOrWhiteSpace(email)) return null;
        if (await users.FindUserIdByEmailAsync(email, ct) is not { } uid) return null;

        // Only an active member of this business may become a plain employee's sign-in, so a
        // platform staff/admin account with this email is never linked (privilege escalation).
        var isBusinessMember = await db.BusinessMembers.AsNoTracking()
            .AnyAsync(m => m.AegisUserId == uid && m.IsActive, ct);
        if (!isBusinessMember) return null;

        // Even a matching business member is not linked if another employee already holds that
        // account, so a create falls back to no sign-in rather than failing.
        return await IsUserTakenAsync(uid, null, ct) ? null : uid;
    }

    /// <summary>Whether this Aegis account already signs in as a different employee at the
    /// current business (current tenant only, including filtered-out rows that are not deleted).</summary>
    private async Task<bool> IsUserTakenAsync(Guid? userId, Guid? excludingEmployeeId, CancellationToken ct)
    {
        if (userId is not { } uid || uid == Guid.Empty) return false;
        // Query filters are bypassed so the check also sees inactive or otherwise filtered rows;
        // business and soft-delete conditions are therefore restated by hand.
        return await db.Employees.IgnoreQueryFilters().AnyAsync(
            e => e.BusinessId == db.CurrentBusinessId && !e.IsDeleted
                && e.AegisUserId == uid
                && (excludingEmployeeId == null || e.Id != excludingEmployeeId), ct);
    }

    /// <summary>The branch a new employee lands in: the current actor's own branch for a branch manager;
    /// otherwise the owner picks one (validated to exist). When no branch is picked, fall back to
    /// the Aegis member's own branch, then the business default.</summary>
    private async Task<Result<Guid>> BranchForAsync(Guid? picked, Guid? signInUserId, CancellationToken ct)
    {
        if (db.HrBranchScope is { } scoped)
        {
            // A branch manager adds employees only to their own branch — never another's.
            if (picked is { } p && p != scoped) return Error.Forbidden("You can only add employees to your own branch.");
            return Result.Success(scoped);
        }
        if (picked is { } chosen)
        {
            var exists = await db.Branches.AnyAsync(b => b.Id == chosen, ct);
            return exists ? Result.Success(chosen) : Error.Validation("Unknown branch.");
        }
        // Takes the branch of the first member row for that account; a member without a branch
        // falls through to the business default.
        if (signInUserId is { } uid
            && await db.BusinessMembers.AsNoTracking().Where(m => m.AegisUserId == uid).Select(m => m.BranchId).FirstOrDefaultAsync(ct) is { } memberBranch)
            return Result.Success(memberBranch);
        return Result.Success(await branch.CurrentOrDefaultAsync(ct));
    }

    private static void AddComponents(Employee employee, IReadOnlyList<SalaryComponentInput>? components)
    {
        if (components is null) return;
        foreach (var c in components)
        {
            // Entries without a name are silently dropped rather than rejected.
            if (string.IsNullOrWhiteSpace(c.Name)) continue;
            employee.SalaryComponents.Add(new SalaryComponent { Name = c.Name.Trim(), Type = c.Type, Amount = c.Amount, IsPercentageOfBase = c.IsPercentageOfBase });
        }
    }

    private static EmployeeDto ToDto(Employee e) => new(
        e.Id, e.Code, e.FullName, e.Designation, e.Phone, e.Email, e.JoinDate, e.BaseSalary, e.IsActive,
        e.SalaryComponents.Select(c => new SalaryComponentDto(c.Name, c.Type, c.Amount, c.IsPercentageOfBase)).ToList(),
        e.AegisUserId, e.AnnualLeaveDays, e.BranchId, e.LeftOn, e.PayType);
}
