/*
 * Builds a per-day activity series for the user's affiliate account. It finds the affiliate id,
 * sets the window start both as a date and as a UTC instant, and loads three sources: click totals
 * keyed by date, referral timestamps and accrued commission amounts. Timestamps are grouped into
 * days with DayOf, and the loop then emits one point per day.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Daily clicks, referred sign-ups and commission earned for the user's affiliate account
    /// over the last <paramref name="days"/> days (clamped to 7..180), in the business time zone.
    /// </summary>
    public async Task<IReadOnlyList<AffiliateTrendPointDto>> GetMyTrendAsync(Guid userId, int days, CancellationToken ct)
    {
        var id = await AffiliateIdForUserAsync(userId, ct);
        // A user without an affiliate account gets an empty list, not a series of zeros.
        if (!id.HasValue)
            return Array.Empty<AffiliateTrendPointDto>();

        days = Math.Clamp(days, 7, 180);
        // For days = 30, since is today minus 29, so the window includes today. A request for 3
        // days is clamped up to 7.
        var since = TodayInBusinessZone().AddDays(-(days - 1));
        // Midnight of since at the business offset, converted to UTC, is the cutoff for the
        // timestamp filters.
        var sinceUtc = new DateTimeOffset(since.ToDateTime(TimeOnly.MinValue), PlatformClock.Offset).ToUniversalTime();

        var clicks = await _db.AffiliateClicksDaily.AsNoTracking()
            .Where(c => c.AffiliateId == id && c.Day >= since)
            .ToDictionaryAsync(c => c.Day, c => c.Clicks, ct);

        var referrals = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => r.AffiliateId == id && r.CreatedAtUtc >= sinceUtc)
            .Select(r => r.CreatedAtUtc)
            .ToListAsync(ct);

        // Only accrued (not reversed) commissions count towards earnings.
        var commissions = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => c.AffiliateId == id && c.Status == CommissionStatus.Accrued && c.CreatedAtUtc >= sinceUtc)
            .Select(c => new { c.CreatedAtUtc, c.Amount })
            .ToListAsync(ct);

        var signups = referrals
            .GroupBy(DayOf)
            .ToDictionary(g => g.Key, g => g.Count());

        var earnings = commissions
            .GroupBy(e => DayOf(e.CreatedAtUtc))
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));

        var points = new List<AffiliateTrendPointDto>(days);
        // Days with no data get zero from GetValueOrDefault, so there are exactly `days` points,
        // oldest first.
        for (var i = 0; i < days; i++)
        {
            var day = since.AddDays(i);
            points.Add(new AffiliateTrendPointDto(
                day,
                clicks.GetValueOrDefault(day),
                signups.GetValueOrDefault(day),
                Math.Round(earnings.GetValueOrDefault(day), 2)));
        }

        return points;
    }
}
