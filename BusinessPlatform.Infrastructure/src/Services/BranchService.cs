/*
 * Manages a business's branches: listing them with counts of linked warehouses, counters and
 * active staff, creating, editing and deleting them, switching the main branch, and moving staff,
 * warehouses and financial accounts between branches. Create and update share ValidateAsync, and
 * values are normalised through Clean and CleanPrefix. Both return their DTO by calling ListAsync
 * again. Create and main-branch switching run their saves inside UnitOfWork.InTransactionAsync.
 * Each method reports problems as a Result error and does not throw.
 */
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BranchService(
    AppDbContext db,
    IEntitlementService entitlements,
    ICurrentUser user,
    IPaymentService payments) : IBranchService
{
    /// <summary>
    /// Loads the branches with the main one first and the rest by name. It then runs three grouped
    /// count queries: warehouses that have a branch, all counters, and active members that have a
    /// branch. These are joined in memory by branch id, and a branch with no group gets 0.
    /// </summary>
    public async Task<IReadOnlyList<BranchDto>> ListAsync(CancellationToken ct)
    {
        var branches = await db.Branches.AsNoTracking()
            .OrderByDescending(b => b.IsDefault).ThenBy(b => b.Name).ToListAsync(ct);
        // Returning early skips the three count queries when the business has no branches.
        if (branches.Count == 0) return [];

        var warehouses = await db.Warehouses.AsNoTracking()
            .Where(w => w.BranchId != null)
            .GroupBy(w => w.BranchId)
            .Select(g => new { BranchId = g.Key, N = g.Count() })
            .ToListAsync(ct);
        var counters = await db.Counters.AsNoTracking()
            .GroupBy(c => c.BranchId)
            .Select(g => new { BranchId = g.Key, N = g.Count() })
            .ToListAsync(ct);
        var members = await db.BusinessMembers.AsNoTracking()
            .Where(m => m.IsActive && m.BranchId != null)
            .GroupBy(m => m.BranchId)
            .Select(g => new { BranchId = g.Key, N = g.Count() })
            .ToListAsync(ct);

        // Each branch does a linear FirstOrDefault over every count list, so the cost grows with
        // branches times groups.
        return branches.Select(b => new BranchDto(
            b.Id, b.Name, b.Code, b.AddressLine, b.Phone, b.NumberPrefix, b.IsDefault, b.IsActive,
            warehouses.FirstOrDefault(w => w.BranchId == b.Id)?.N ?? 0,
            counters.FirstOrDefault(c => c.BranchId == b.Id)?.N ?? 0,
            members.FirstOrDefault(m => m.BranchId == b.Id)?.N ?? 0)).ToList();
    }

    /// <summary>"DHK" etc — A–Z / 0–9, up to 10.</summary>
    [GeneratedRegex("^[A-Z0-9]{1,10}$")]
    private static partial Regex CodePattern();

    /// <summary>
    /// CreateCoreAsync saves more than once, with a payment-service call between the saves, so the
    /// whole create runs inside one transaction.
    /// </summary>
    public Task<Result<BranchDto>> CreateAsync(SaveBranch input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<BranchDto>> CreateCoreAsync(SaveBranch input, CancellationToken ct)
    {
        // Branching is a paid-plan feature; a starter business has this one.
        if (!await entitlements.HasFeatureAsync(user.UserId, "branches", ct))
            return Error.Forbidden("Multiple branches are not included in your current plan.");

        // A null id means no existing branch is excluded from the code and prefix uniqueness
        // checks.
        var valid = await ValidateAsync(null, input, ct);
        if (valid.IsFailure) return valid.Error!;

        // The branch cap is only checked when the new branch starts active, so an inactive branch
        // can be created beyond the cap. The warehouse cap is only checked when a warehouse will
        // be created.
        if (input.IsActive && await PlanCaps.CheckAsync(db, entitlements, user.UserId, PlanCaps.Kind.Branch, 1, ct) is { } branchCap)
            return branchCap;
        if (input.CreateWarehouseAndDrawer &&
            await PlanCaps.CheckAsync(db, entitlements, user.UserId, PlanCaps.Kind.Warehouse, 1, ct) is { } storeCap)
            return storeCap;

        // The code is normalised the same way ValidateAsync did, so the stored value is the one
        // that was checked for uniqueness. IsDefault is worked out before the Add, so only the
        // business's first branch starts as main.
        var branch = new Branch
        {
            Name = input.Name.Trim(),
            Code = input.Code.Trim().ToUpperInvariant(),
            AddressLine = Clean(input.AddressLine, 300),
            Phone = Clean(input.Phone, 32),
            NumberPrefix = CleanPrefix(input.NumberPrefix),
            IsActive = input.IsActive,
            // The first branch is the main one; make sure exactly one is.
            IsDefault = !await db.Branches.AnyAsync(ct),
        };
        db.Branches.Add(branch);

        if (input.CreateWarehouseAndDrawer)
        {
            // Warehouse codes are unique per business, so a taken one gets a suffix.
            var code = await FreeWarehouseCodeAsync(branch.Code, ct);
            db.Warehouses.Add(new Warehouse
            {
                BranchId = branch.Id,
                Name = branch.Name + " Store",
                Code = code,
                IsDefault = true,
                IsActive = true,
            });
            // Saves the branch and its warehouse before the payment service creates the cash
            // account.
            await db.SaveChangesAsync(ct);

            // A branch needs somewhere to put money that came in for it.
            var drawer = await payments.CreateAccountAsync(new SaveFinancialAccount(
                branch.Name + " Cash", Domain.Enums.FinancialAccountType.Cash, null, 0m,
                IsDefault: false, IsActive: true, BranchId: null), ct);
            // The drawer is created with no branch. The next statement loads the tracked account
            // and points it at the new branch, and the final SaveChangesAsync persists that
            // change.
            if (drawer.IsFailure) return drawer.Error!;

            (await db.FinancialAccounts.FirstAsync(a => a.Id == drawer.Value!.Id, ct)).BranchId = branch.Id;
        }

        await db.SaveChangesAsync(ct);
        // Re-reading through ListAsync fills in the counts. For example, a branch created with a
        // warehouse comes back with 1 warehouse, 0 counters and 0 members.
        return Result.Success((await ListAsync(ct)).First(b => b.Id == branch.Id));
    }

    /// <summary>
    /// Loads the tracked branch and validates the input with the branch's own id excluded from the
    /// uniqueness checks. It then overwrites every editable field at once, with the same
    /// normalisation as create.
    /// </summary>
    public async Task<Result<BranchDto>> UpdateAsync(Guid id, SaveBranch input, CancellationToken ct)
    {
        var branch = await db.Branches.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (branch is null) return Error.NotFound("Branch not found.");

        var valid = await ValidateAsync(id, input, ct);
        if (valid.IsFailure) return valid.Error!;

        // The main branch can be renamed but not switched off — the business
        // needs a place everything falls back to.
        if (branch.IsDefault && !input.IsActive)
            return Error.Validation("The main branch can't be switched off.");

        // The cap only applies when an inactive branch is switched on; saving an already active
        // branch never re-checks it.
        if (!branch.IsActive && input.IsActive &&
            await PlanCaps.CheckAsync(db, entitlements, user.UserId, PlanCaps.Kind.Branch, 1, ct) is { } cap)
            return cap;

        branch.Name = input.Name.Trim();
        branch.Code = input.Code.Trim().ToUpperInvariant();
        branch.AddressLine = Clean(input.AddressLine, 300);
        branch.Phone = Clean(input.Phone, 32);
        branch.NumberPrefix = CleanPrefix(input.NumberPrefix);
        branch.IsActive = input.IsActive;
        await db.SaveChangesAsync(ct);
        return Result.Success((await ListAsync(ct)).First(b => b.Id == id));
    }

    /// <summary>
    /// The main branch can never be deleted. The checks run in a fixed order and the first one that
    /// matches is reported. Inactive warehouses, inactive staff, and accounts that are inactive or
    /// at a zero balance do not block deletion, but any counter does.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var branch = await db.Branches.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (branch is null) return Result.Failure(Error.NotFound("Branch not found."));
        if (branch.IsDefault) return Result.Failure(Error.Validation("The main branch can't be deleted."));

        // One check per thing that points at it; a prompt delete that orphans
        // a hundred people's payroll branch is worse than the extra step.
        if (await db.Warehouses.AnyAsync(w => w.BranchId == id && w.IsActive, ct))
            return Result.Failure(Error.Conflict("Move or switch off this branch's warehouses first."));
        if (await db.Counters.AnyAsync(c => c.BranchId == id, ct))
            return Result.Failure(Error.Conflict("Remove this branch's counters first."));
        if (await db.BusinessMembers.AnyAsync(m => m.BranchId == id && m.IsActive, ct))
            return Result.Failure(Error.Conflict("Move this branch's staff to another branch first."));
        // For example, an active account holding 250 blocks deletion, while an active account at 0
        // does not.
        if (await db.FinancialAccounts.AnyAsync(a => a.BranchId == id && a.IsActive && a.CurrentBalance != 0, ct))
            return Result.Failure(Error.Conflict("This branch still holds money in its accounts. Transfer it out first."));

        db.Branches.Remove(branch);
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// The target must exist and be active. If it is already main, the method succeeds without
    /// writing anything.
    /// </summary>
    public async Task<Result> SetDefaultAsync(Guid id, CancellationToken ct)
    {
        var target = await db.Branches.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (target is null) return Result.Failure(Error.NotFound("Branch not found."));
        if (!target.IsActive) return Result.Failure(Error.Validation("Switch the branch on before making it the main one."));
        if (target.IsDefault) return Result.Success();

        // Both rows move together: a moment with no main — or two — leaves
        // counters without a branch they can settle against.
        return await UnitOfWork.InTransactionAsync(db, async token =>
        {
            foreach (var b in await db.Branches.Where(b => b.IsDefault).ToListAsync(token))
                b.IsDefault = false;
            // The old main flags are cleared and saved before the new one is set, so the two saves
            // never have two rows flagged main at once. The transaction makes the two saves commit
            // together.
            await db.SaveChangesAsync(token);
            target.IsDefault = true;
            await db.SaveChangesAsync(token);
            return Result.Success();
        }, ct);
    }

    /// <summary>
    /// Only the business owner may move people. A null branchId means the member works across every
    /// branch, and it is the only value allowed for the owner's own membership.
    /// </summary>
    public async Task<Result> AssignMemberAsync(Guid memberId, Guid? branchId, CancellationToken ct)
    {
        var member = await db.BusinessMembers.FirstOrDefaultAsync(m => m.Id == memberId, ct);
        if (member is null) return Result.Failure(Error.NotFound("Team member not found."));

        // The owner always works across every branch.
        var ownerId = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        // The owner id is read with query filters ignored but limited to the current business id.
        // If no row matches, it is null and no user passes this check.
        if (user.UserId != ownerId)
            return Result.Failure(Error.Forbidden("Only the owner can move people between branches."));
        if (member.AegisUserId == ownerId && branchId is not null)
            return Result.Failure(Error.Validation("The owner always works across every branch."));

        if (branchId is { } bid && !await db.Branches.AnyAsync(b => b.Id == bid && b.IsActive, ct))
            return Result.Failure(Error.Validation("Pick an active branch."));

        member.BranchId = branchId;
        await db.SaveChangesAsync(ct);

        // The employee record still needs a branch — without an assignment
        // it falls back to the main one.
        var employeeBranch = branchId ?? await db.Branches.AsNoTracking()
            .Where(b => b.IsDefault).Select(b => (Guid?)b.Id).FirstOrDefaultAsync(ct);
        // With no branch chosen and no main branch found, the employee records are left as they
        // are.
        if (employeeBranch is not null)
        {
            // ExecuteUpdateAsync writes straight to the database, outside the change tracker. It
            // runs after the member save has already committed and updates every employee row with
            // that user id.
            await db.Employees.Where(e => e.AegisUserId == member.AegisUserId)
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.BranchId, employeeBranch), ct);
        }
        return Result.Success();
    }

    /// <summary>
    /// Moving a warehouse to the branch it is already in succeeds without changes. The counter
    /// check only runs when a target branch is given, so unassigning a warehouse is never blocked
    /// by its counters.
    /// </summary>
    public async Task<Result> AssignWarehouseAsync(Guid warehouseId, Guid? branchId, CancellationToken ct)
    {
        var warehouse = await db.Warehouses.FirstOrDefaultAsync(w => w.Id == warehouseId, ct);
        if (warehouse is null) return Result.Failure(Error.NotFound("Warehouse not found."));
        if (branchId is { } bid && !await db.Branches.AnyAsync(b => b.Id == bid && b.IsActive, ct))
            return Result.Failure(Error.Validation("Pick an active branch."));
        if (warehouse.BranchId == branchId) return Result.Success();

        // A counter sells from its warehouse — moving one warehouse quietly
        // moves which branch those sales belong to.
        if (branchId is not null && await db.Counters.AnyAsync(c => c.WarehouseId == warehouseId && c.BranchId != branchId, ct))
            return Result.Failure(Error.Conflict("A counter of another branch sells from this warehouse. Change the counter's warehouse first."));

        // The default flag is per branch now — moving the warehouse has to
        // hand it over cleanly, or two branches both put this one in front.
        return await UnitOfWork.InTransactionAsync(db, async token =>
        {
            // Whether the warehouse becomes the target's default is decided before it moves. For
            // example, an active warehouse moved into a branch with no default becomes its
            // default, while one moved into a branch that has a default arrives as non-default.
            // Its old flag is always cleared first, so it never carries default status into the
            // new branch.
            var becomesDefault = warehouse.IsActive &&
                !await WarehouseRules.HasDefaultAsync(db, branchId, warehouse.Id, token);
            warehouse.BranchId = branchId;
            warehouse.IsDefault = false;
            await db.SaveChangesAsync(token);
            if (becomesDefault) await WarehouseRules.MakeDefaultAsync(db, warehouse, token);
            return Result.Success();
        }, ct);
    }

    /// <summary>
    /// An account that is a counter's cash drawer can only be moved to that counter's own branch.
    /// Any other target branch, including none, is refused.
    /// </summary>
    public async Task<Result> AssignAccountAsync(Guid accountId, Guid? branchId, CancellationToken ct)
    {
        var account = await db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return Result.Failure(Error.NotFound("Account not found."));
        if (branchId is { } bid && !await db.Branches.AnyAsync(b => b.Id == bid && b.IsActive, ct))
            return Result.Failure(Error.Validation("Pick an active branch."));
        if (await db.Counters.AnyAsync(c => c.CashAccountId == accountId && c.BranchId != branchId, ct))
            return Result.Failure(Error.Conflict("This account is a counter's drawer. Move the counter instead."));

        account.BranchId = branchId;
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Checks the name, the code and the invoice prefix in that order and returns the first
    /// failure. For example, a code of " dhk " is normalised to "DHK" before the pattern and
    /// uniqueness checks.
    /// </summary>
    private async Task<Result> ValidateAsync(Guid? id, SaveBranch input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Result.Failure(Error.Validation("Branch name is required."));
        if (input.Name.Trim().Length > 120)
            return Result.Failure(Error.Validation("Branch name is too long."));

        var code = (input.Code ?? "").Trim().ToUpperInvariant();
        if (!CodePattern().IsMatch(code))
            return Result.Failure(Error.Validation("Code: 1–10 letters or digits, e.g. DHK."));
        if (await db.Branches.AnyAsync(b => b.Code == code && b.Id != id, ct))
            return Result.Failure(Error.Validation($"Another branch already uses the code {code}."));

        // The prefix is read back when a number is CLAIMED, so two branches
        // with the same one make "DHK-1001" ambiguous — refuse it up front
        // rather than letting the sequence cross over itself at assignment.
        var prefix = CleanPrefix(input.NumberPrefix);
        // A non-empty prefix that normalises to null is refused. A whitespace-only "  " is refused
        // this way, while a null or empty prefix is accepted as having no prefix.
        if (input.NumberPrefix is { Length: > 0 } && prefix is null)
            return Result.Failure(Error.Validation("Invoice prefix: 1–10 letters or digits."));
        if (prefix is not null && await db.Branches.AnyAsync(b => b.NumberPrefix == prefix && b.Id != id, ct))
            return Result.Failure(Error.Validation($"Another branch already numbers its invoices {prefix}-…"));

        return Result.Success();
    }

    /// <summary>Warehouse codes are unique per business, not per branch — suffix rather than fail.</summary>
    private async Task<string> FreeWarehouseCodeAsync(string code, CancellationToken ct)
    {
        // Tries the plain code first, then appends 2, 3 and so on. For example, if DHK and DHK2
        // are taken, the result is DHK3. Rows hidden by the context's query filters still count as
        // taken, because only the business id limits the search.
        var candidate = code;
        for (var n = 2; await db.Warehouses.IgnoreQueryFilters()
                 .AnyAsync(w => w.BusinessId == db.CurrentBusinessId && w.Code == candidate, ct); n++)
            candidate = $"{code}{n}";
        return candidate;
    }

    /// <summary>
    /// Blank input becomes null; otherwise the value is trimmed and cut to max characters. For
    /// example, a 40-character phone number is stored as its first 32 characters.
    /// </summary>
    private static string? Clean(string? v, int max)
    {
        var t = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        return t?.Length > max ? t[..max] : t;
    }

    /// <summary>
    /// Returns the upper-cased prefix, or null when it is blank or fails the code pattern. An
    /// invalid prefix therefore turns into null here, and ValidateAsync rejects that case before
    /// anything is saved.
    /// </summary>
    private static string? CleanPrefix(string? v)
    {
        var t = (v ?? "").Trim().ToUpperInvariant();
        return t.Length > 0 && CodePattern().IsMatch(t) ? t : null;
    }
}
