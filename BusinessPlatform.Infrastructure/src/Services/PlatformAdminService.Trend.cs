using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Platform-admin trend half of the sales analytics: the same 4 weekly/monthly
// series, but platform-wide. It counts every seller's signups, new businesses,
// first-time paying subscriptions and approved payments. Demo accounts are left
// out throughout. The caller has already verified the user holds a
// platform-admin role; this half only aggregates.
public sealed partial class PlatformAdminService
{
    public async Task<PlatformTrendDto> GetTrendAsync(bool weekly, int periods, CancellationToken ct)
    {
        var today = PlatformClock.Today();

        // The chart's N period starts, oldest first, each 7 days or one month
        // apart.
        var starts = new List<DateOnly>();
        // periods must be at least 1, or starts[0] below has no element.
        var cursor = StartOf(today);
        for (var i = 0; i < periods; i++)
        {
            // Inserting at the front while stepping backwards keeps the list oldest first.
            starts.Insert(0, cursor);
            cursor = weekly ? cursor.AddDays(-7) : cursor.AddMonths(-1);
        }

        // The window opens at local midnight of the oldest start in the platform offset, converted
        // to UTC so it compares with the UTC timestamps stored.
        var from = new DateTimeOffset(starts[0].ToDateTime(TimeOnly.MinValue), PlatformClock.Offset).ToUniversalTime();
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // New subscriptions. An account that is only an affiliate (it owns no
        // business) is not a seller, so its subscription does not count here.
        var signups = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= from && !demoOwners.Contains(s.OwnerUserId))
            .Where(s => !_db.Affiliates.Any(a => a.UserId == s.OwnerUserId
                        && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)))
            .Select(s => s.CreatedAtUtc).ToListAsync(ct);
        // Businesses created in the window, including those whose owner has not
        // activated a plan yet.
        var businesses = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && b.CreatedAtUtc >= from && !demoOwners.Contains(b.OwnerUserId))
            .Select(b => b.CreatedAtUtc).ToListAsync(ct);

        // Subscriptions that became paying, dated by their first approved
        // payment — a later renewal of the same subscription never counts again.
        var payers = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == BusinessPlatform.Domain.Enums.PaymentVerificationStatus.Verified
                        && p.ReviewedAtUtc != null
                        && !demoOwners.Contains(p.Subscription.OwnerUserId))
            .GroupBy(p => p.SubscriptionId)
            .Select(g => g.Min(p => p.ReviewedAtUtc!.Value))
            .Where(at => at >= from).ToListAsync(ct);
        // Paid sales and revenue on the approval timestamp (not the request time).
        var sales = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == BusinessPlatform.Domain.Enums.PaymentVerificationStatus.Verified
                        && p.ReviewedAtUtc != null && !demoOwners.Contains(p.Subscription.OwnerUserId)
                        && p.ReviewedAtUtc >= from)
            .Select(p => new { At = p.ReviewedAtUtc!.Value, p.Amount }).ToListAsync(ct);

        // The column order here must match the order of the count arguments passed to
        // PlatformTrendPointDto.
        var points = starts.Select(_ => new int[4]).ToArray(); // signups, businesses, payers, sales
        var revenue = new decimal[starts.Count];
        foreach (var at in signups) { var i = IndexOf(at); if (i >= 0) points[i][0]++; }
        foreach (var at in businesses) { var i = IndexOf(at); if (i >= 0) points[i][1]++; }
        foreach (var at in payers) { var i = IndexOf(at); if (i >= 0) points[i][2]++; }
        foreach (var s in sales) { var i = IndexOf(s.At); if (i >= 0) { points[i][3]++; revenue[i] += s.Amount; } }

        // Uses the currency of the first plan by display order, then Id, so the result is stable.
        // The fallback applies only when no plan exists.
        var currency = await _db.Plans.AsNoTracking().OrderBy(p => p.DisplayOrder).ThenBy(p => p.Id)
            .Select(p => p.CurrencyCode).FirstOrDefaultAsync(ct) ?? "BDT";
        var series = starts.Select((s, i) => new PlatformTrendPointDto(
            s, points[i][0], points[i][1], points[i][2], points[i][3],
            Math.Round(revenue[i], 2))).ToList();

        DateOnly StartOf(DateOnly day) => weekly
            ? day.AddDays(-(((int)day.DayOfWeek + 6) % 7))
            : new DateOnly(day.Year, day.Month, 1);

        int IndexOf(DateTimeOffset at)
        {
            // The queries already filter on from, so this only guards the boundary between UTC
            // instants and platform-local days.
            if (at < from) return -1;
            // Scans from the newest start down, so the first start on or before the event's
            // platform-local day is its bucket. Anything after the last start lands in the current
            // period.
            for (var i = starts.Count - 1; i >= 0; i--)
                if (PlatformClock.DayOf(at.UtcDateTime) >= starts[i]) return i;
            return -1;
        }

        return new PlatformTrendDto(weekly, currency, series);
    }
}
