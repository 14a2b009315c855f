using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Reports "now" in the tenant's local time rather than UTC or server time:
/// a tenant late in the evening must already see its own date, whatever zone the server
/// runs in. Daylight saving is the point — a fixed offset would be wrong half the year.
///
/// UTC stays the stored truth everywhere — every <c>CreatedAt</c> is a <c>DateTimeOffset</c> UTC. Only
/// a displayed "current date/time" and "today" use this clock, because "now" at one instant is a
/// different calendar day in different zones.
/// </summary>
public static class BusinessClock
{
    /// <summary>
    /// Used only when the tenant has no resolvable time zone: a fixed UTC+6 offset, never the
    /// server's local time.
    /// </summary>
    private static readonly TimeSpan FallbackOffset = TimeSpan.FromHours(6);

    /// <summary>Current time on the tenant's own clock.</summary>
    public static async Task<DateTimeOffset> NowAsync(AppDbContext db, CancellationToken ct)
    {
        // With no matching row or a null zone id, zoneId is null and Localise uses the fixed
        // fallback offset.
        var zoneId = await db.Businesses.AsNoTracking()
            .Where(b => b.Id == db.CurrentBusinessId)
            .Select(b => b.TimeZoneId)
            .FirstOrDefaultAsync(ct);

        return Localise(DateTimeOffset.UtcNow, zoneId);
    }

    /// <summary>"Today" in the tenant's time — the date a store keeps regardless of where its head office sits.</summary>
    public static async Task<(DateOnly Date, TimeOnly Time)> TodayAsync(AppDbContext db, CancellationToken ct)
    {
        var now = await NowAsync(db, ct);
        // DateTime here is the local wall-clock value with the offset dropped, so the date is the
        // tenant's own, not UTC's.
        return (DateOnly.FromDateTime(now.DateTime), TimeOnly.FromDateTime(now.DateTime));
    }

    /// <summary>A stored UTC instant on the tenant's clock — for displaying when something *happened*.</summary>
    public static DateTimeOffset ToLocal(DateTimeOffset utc, string? zoneId) => Localise(utc, zoneId);

    private static DateTimeOffset Localise(DateTimeOffset utc, string? zoneId)
    {
        // Blank ids skip the lookup, which would otherwise throw.
        if (!string.IsNullOrWhiteSpace(zoneId))
        {
            try
            {
                // ConvertTime uses the zone's rules at that instant, so the offset follows
                // daylight saving and is not fixed.
                return TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
            }
            catch (TimeZoneNotFoundException) { /* a stale id from an older tz database: fall through */ }
            catch (InvalidTimeZoneException) { }
        }

        // No resolvable zone — hand back the UTC instant at a fixed offset so callers still get *a*
        // number rather than a null to null-check through.
        return utc.ToOffset(FallbackOffset);
    }
}
