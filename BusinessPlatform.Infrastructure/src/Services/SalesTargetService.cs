/*
 * Stores sales targets per employee and reports progress against them. ListAsync returns targets
 * that overlap a date range, and MineAsync the current user's active targets on one date.
 * UpsertAsync creates or replaces a target keyed by employee, period and start date, and derives
 * its end date. All three pass through ProjectAsync, which loads the employees' sales once for the
 * whole span and works out achievement, percentage and earned commission for each target.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class SalesTargetService : ISalesTargetService
{
    private readonly AppDbContext _db;
    private readonly IEntitlementService _entitlements;
    private readonly ICurrentUser _currentUser;

    public SalesTargetService(AppDbContext db, IEntitlementService entitlements, ICurrentUser currentUser)
    {
        _db = db;
        _entitlements = entitlements;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<SalesTargetDto>> ListAsync(Guid? employeeId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Overlap test, inclusive at both ends: a target is kept when any of its days falls in
        // from..to.
        var query = _db.SalesTargets.AsNoTracking().Where(t => t.StartDate <= to && t.EndDate >= from);
        if (employeeId is { } eid) query = query.Where(t => t.EmployeeId == eid);
        var targets = await query.OrderBy(t => t.Period).ThenByDescending(t => t.StartDate).ToListAsync(ct);
        return await ProjectAsync(targets, ct);
    }

    public async Task<IReadOnlyList<SalesTargetDto>> MineAsync(Guid userId, DateOnly asOf, CancellationToken ct)
    {
        // Maps the user to an active employee record. A user with no such record sees no targets.
        var employeeId = await _db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == userId && e.IsActive)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(ct);
        if (employeeId is not { } eid) return [];

        // Only active targets whose window contains asOf.
        var targets = await _db.SalesTargets.AsNoTracking()
            .Where(t => t.EmployeeId == eid && t.IsActive && t.StartDate <= asOf && t.EndDate >= asOf)
            .OrderBy(t => t.Period)
            .ToListAsync(ct);
        return await ProjectAsync(targets, ct);
    }

    public async Task<Result<SalesTargetDto>> UpsertAsync(UpsertSalesTarget input, CancellationToken ct)
    {
        if (input.TargetAmount <= 0) return Error.Validation("The target amount must be above zero.");
        if (input.CommissionPercent is < 0 or > 100) return Error.Validation("Commission must be between 0 and 100 percent.");
        if (!await _db.Employees.AnyAsync(e => e.Id == input.EmployeeId, ct)) return Error.NotFound("Employee not found.");

        // One target per employee, period and start: a second save of the same window replaces it.
        var target = await _db.SalesTargets.FirstOrDefaultAsync(t =>
            t.EmployeeId == input.EmployeeId && t.Period == input.Period && t.StartDate == input.StartDate, ct);
        if (target is null)
        {
            target = new SalesTarget { EmployeeId = input.EmployeeId, Period = input.Period, StartDate = input.StartDate };
            _db.SalesTargets.Add(target);
        }
        // The end date is the day before the next period starts: Quarterly from 1 January ends on
        // 31 March. Any period not listed counts as one month.
        target.EndDate = (input.Period switch
        {
            SalesTargetPeriod.Quarterly => input.StartDate.AddMonths(3),
            SalesTargetPeriod.HalfYearly => input.StartDate.AddMonths(6),
            SalesTargetPeriod.Yearly => input.StartDate.AddYears(1),
            _ => input.StartDate.AddMonths(1),
        }).AddDays(-1);
        target.TargetAmount = input.TargetAmount;
        target.CommissionMode = input.CommissionMode;
        target.CommissionPercent = input.CommissionPercent;
        target.IsActive = input.IsActive;
        target.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        await _db.SaveChangesAsync(ct);
        // Projects the saved target again, so the response carries its achieved figures.
        return (await ProjectAsync([target], ct))[0];
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var target = await _db.SalesTargets.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (target is null)
            return Result.Failure(Error.NotFound("Target not found."));

        _db.SalesTargets.Remove(target);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private async Task<IReadOnlyList<SalesTargetDto>> ProjectAsync(IReadOnlyList<SalesTarget> targets, CancellationToken ct)
    {
        // Returning early keeps Min and Max off an empty list, where they would throw.
        if (targets.Count == 0) return [];

        var employeeIds = targets.Select(t => t.EmployeeId).Distinct().ToList();
        // Sales load once, from the earliest start to the latest end across all targets, and are
        // then sliced per target.
        var lo = targets.Min(t => t.StartDate);
        var hi = targets.Max(t => t.EndDate);

        // Query filters are bypassed so targets still show names for employees those filters would
        // hide. An unknown id shows a dash.
        var names = await _db.Employees.AsNoTracking().IgnoreQueryFilters()
            .Where(e => employeeIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.FullName, ct);
        var sales = await SellerSales.LoadAsync(_db, employeeIds, lo, hi, ct);
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        return targets.Select(t =>
        {
            // Achievement counts only sales inside this target's own window.
            var (achieved, saleCount) = sales.For(t.EmployeeId, t.StartDate, t.EndDate);
            // An inactive target still reports what was achieved but earns 0 commission. The last
            // flag says whether today, by the business clock, falls inside the window.
            return new SalesTargetDto(
                t.Id,
                t.EmployeeId,
                names.GetValueOrDefault(t.EmployeeId, "—"),
                t.Period,
                t.StartDate,
                t.EndDate,
                t.TargetAmount,
                t.CommissionMode,
                t.CommissionPercent,
                t.IsActive,
                t.Note,
                achieved,
                SalesCommission.Percent(t.TargetAmount, achieved),
                t.IsActive ? SalesCommission.Earned(t.CommissionMode, t.CommissionPercent, t.TargetAmount, achieved) : 0m,
                saleCount,
                today >= t.StartDate && today <= t.EndDate);
        }).ToList();
    }
}
