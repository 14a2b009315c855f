/*
 * Computes monthly payroll for one branch's active users and reads saved payroll back.
 * PreviewAsync builds figures per user in memory from present attendance and allowances for the
 * month, taxing gross at TaxRate. GenerateAsync reruns that preview, subtracts a premature-leave
 * penalty per user, and saves one Payroll row per user in a single SaveChangesAsync. The two
 * salary readers filter saved rows by an inclusive year-month range, one also by generation date.
 * The batch method sums premature-leave entry amounts per user and date.
 */
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Payroll orchestration.
/// </summary>
public sealed partial class PayrollService : IPayrollService
{
    public async Task<IReadOnlyList<PayrollPreviewDto>> PreviewAsync(
        Guid branchId, int year, int month, CancellationToken ct = default)
    {
        await using var db = new ClientAppDbContext(branchId);
        // Sorting by FullName sets the order of both the preview list and the generated results.
        var users = await db.Set<User>()
            .Where(u => u.IsActive && u.BranchId == branchId)
            .OrderBy(u => u.FullName)
            .ToListAsync(ct);

        // Attendance and allowances are loaded in full and matched to each user in memory inside
        // the loop, where the year and month filters are also applied.
        var attendance = await db.Set<Attendance>()
            .Where(a => a.IsActive && a.Status == AttendanceStatus.Present)
            .ToListAsync(ct);

        var allowances = await db.Set<Allowance>().Where(a => a.IsActive).ToListAsync(ct);

        var result = new List<PayrollPreviewDto>(users.Count);
        foreach (var user in users)
        {
            var baseSalary = 0m; // Reserved: per-user salary lives in user.Metadata or an HR-Compensation row.
            // Counts only Present records whose date falls in the requested calendar month, so
            // three present days in March gives 3.
            var presentDays = attendance.Count(a =>
                a.UserId == user.Id && a.Date.Year == year && a.Date.Month == month);
            var allowedThisMonth = allowances.Where(a =>
                a.UserId == user.Id && a.Year == year && a.Month == month).Sum(a => a.Amount);
            // Tax and Net always add up to gross; with allowances of 500 and a TaxRate of 0.1, tax
            // is 50 and net is 450.
            var gross = baseSalary + allowedThisMonth;
            result.Add(new PayrollPreviewDto(
                UserId: user.Id,
                FullName: user.FullName,
                BaseSalary: baseSalary,
                PresentDays: presentDays,
                Allowances: allowedThisMonth,
                Gross: gross,
                Tax: gross * TaxRate,
                Net: gross * (1 - TaxRate)));
        }
        return result;
    }

    public async Task<IReadOnlyList<PayrollResultDto>> GenerateAsync(
        Guid branchId, int year, int month, Guid generatedByUserId, CancellationToken ct = default)
    {
        // Reusing the preview keeps saved figures identical to what a preview shows; the preview
        // opens its own context, separate from scopedDb.
        var preview = await PreviewAsync(branchId, year, month, ct);
        var results = new List<PayrollResultDto>(preview.Count);

        // Pre-fetch first-preference shift off-days for the branch once; the
        // per-user weekly-off logic uses BranchWorkDayLookup so two admins on
        // different shifts both default to the right weekly off.
        await using var scopedDb = new ClientAppDbContext(branchId);
        var offDays = await new BranchWorkDayLookup(scopedDb, branchId).OffDaysAsync(ct).ConfigureAwait(false);
        // With no configured off-days the predicate is false for every date, so no day counts as a
        // weekly off.
        var isOffDay = offDays.Count > 0
            ? (Func<DateOnly, bool>)(d => offDays.Contains(d.DayOfWeek))
            : _ => false;

        foreach (var p in preview)
        {
            // Deduct the premature-leave penalty using the category-leave
            // policy (cascade + deductible).
            var penalty = await new LeavePolicyResolver(scopedDb).GetLeavePenaltyAsync(
                branchId,
                p.UserId,
                generatedByUserId,
                (year, month),
                isOffDay,
                ct).ConfigureAwait(false);
            // A null penalty means zero deductions and an unchanged net; a net of 450 with a
            // penalty of 30 is stored as 420.
            var premature = penalty?.Amount ?? 0m;
            var net = p.Net - premature;

            // Rows are only tracked here, so an exception or cancellation before the save below
            // leaves none of them stored.
            scopedDb.Set<Payroll>().Add(new Payroll
            {
                UserId = p.UserId,
                Year = year,
                Month = month,
                BaseSalary = p.BaseSalary,
                PresentDays = p.PresentDays,
                Allowances = p.Allowances,
                Deductions = premature,
                Net = net,
                GeneratedByUserId = generatedByUserId,
                GeneratedAt = DateTime.UtcNow,
            });
            // The note is empty when there is no penalty, otherwise it names the penalised day.
            results.Add(new PayrollResultDto(
                p.UserId, p.FullName, p.BaseSalary, p.PresentDays, p.Allowances, premature, net,
                penalty is null ? string.Empty : $"Premature leave day {penalty.Value.Day}"));
        }

        // One save writes every user's row together after the loop.
        await scopedDb.SaveChangesAsync(ct).ConfigureAwait(false);
        return results;
    }

    public async Task<decimal> GetUserSalaryAmountAsync(
        Guid branchId, Guid userId, PayrollPeriod period, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(period);

        await using var db = new ClientAppDbContext(branchId);
        // Year and month are compared as a pair so ranges can cross a year boundary; from November
        // 2023 to February 2024 matches December 2023 and January 2024 but not October 2023.
        var total = await db.Set<Payroll>()
            .Where(p => p.UserId == userId
                && p.IsActive
                && (p.Year > period.From.Year || (p.Year == period.From.Year && p.Month >= period.From.Month))
                && (p.Year < period.To.Year || (p.Year == period.To.Year && p.Month <= period.To.Month)))
            .SumAsync(p => p.Net, ct)
            .ConfigureAwait(false);

        return total;
    }

    public async Task<IReadOnlyList<UserSalaryEntryDto>> GetUserSalariesAsync(
        Guid branchId, PayrollPeriod period, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(period);
        // Equal bounds are allowed and select a single day.
        if (fromUtc > toUtc) throw new ArgumentException("fromUtc must be <= toUtc.", nameof(fromUtc));

        // Both bounds are compared as calendar dates, and both ends are inclusive.
        var fromDate = fromUtc.Date;
        // Taking .Date drops the time of day, so a toUtc late in a day still includes rows
        // generated earlier that day.
        var toDate = toUtc.Date;

        await using var db = new ClientAppDbContext(branchId);
        // A row must pass both the period-month test and the generation-date window; rows with no
        // GeneratedAt are excluded.
        var rows = await db.Set<Payroll>()
            .Where(p =>
                // 1) the payroll row falls in any (year,month) covered by [From,To]
                (p.Year > period.From.Year || (p.Year == period.From.Year && p.Month >= period.From.Month))
                && (p.Year < period.To.Year || (p.Year == period.To.Year && p.Month <= period.To.Month))
                // 2) its GeneratedAt falls inside the [fromUtc,toUtc] date window
                && p.GeneratedAt != null
                && (p.GeneratedAt.Value.Date >= fromDate
                    && p.GeneratedAt.Value.Date <= toDate))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // A missing Status is reported as "paid", and type, note and reminder fields are left
        // null.
        return rows.Select(p => new UserSalaryEntryDto(
                Id: p.Id,
                UserId: p.UserId,
                UserName: p.User?.FullName,
                Amount: p.Net,
                Type: null,
                TypeId: null,
                Note: null,
                CreatedAt: p.GeneratedAt ?? DateTime.UtcNow,
                Status: p.Status ?? "paid",
                AssignDate: p.GeneratedAt?.Date,
                ReminderDate: null))
            .ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, Dictionary<DateOnly, decimal>>> GetSalaryAmountsBatchAsync(
        IReadOnlyList<Guid> ids, PayrollPeriod period, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(period);
        // The period's From and To dates bound the premature-leave entries inclusively.
        return await EnrichWithPremature(ids.ToList(), period.From, period.To, ct);
    }

    private async Task<Dictionary<Guid, Dictionary<DateOnly, decimal>>> EnrichWithPremature(
        List<Guid> ids, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Every requested id gets an inner dictionary up front, so users with no entries come back
        // with an empty map and not a missing key.
        var result = new Dictionary<Guid, Dictionary<DateOnly, decimal>>(ids.Count);
        foreach (var id in ids) result[id] = new Dictionary<DateOnly, decimal>();

        // Batch fetch premature leave entries for all user IDs.
        var prematureEntries = await _db.PrematureLeaveEntries
            .AsNoTracking()
            .Where(p => ids.Contains(p.UserId) && p.IsActive 
                && p.Date >= from && p.Date <= to)
            .ToListAsync(ct);

        // Group by user and enrich.
        foreach (var entry in prematureEntries)
        {
            // Adds a map for any user id that was not preset.
            if (!result.ContainsKey(entry.UserId))
                result[entry.UserId] = new Dictionary<DateOnly, decimal>();
            // Entries on the same date are added together, so 20 and 15 on one day give 35.
            var existing = result[entry.UserId].GetValueOrDefault(entry.Date, 0);
            result[entry.UserId][entry.Date] = existing + entry.Amount;
        }

        return result;
    }
}
