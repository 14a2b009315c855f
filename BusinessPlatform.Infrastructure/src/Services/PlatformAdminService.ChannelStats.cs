/*
 * Builds the platform panel's channel and licence-device statistics in one call, as a chain of
 * separate read-only queries. Client-activity counts leave out demo owners, except the earliest
 * tracked day, which scans all activity rows. Per-channel active-user counts come from
 * ActiveUsersByChannelAsync, once for each window start. Licence and installation counts are
 * grouped in the database, then matched by platform prefix in memory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Statystyki kanałów klienta i urządzeń licencji dla panelu platformy. KPI liczone z
    /// <c>ClientActivityDays</c>; konta demo są z nich wykluczone.
    /// </summary>
    public async Task<ChannelStatsDto> GetChannelStatsAsync(CancellationToken ct)
    {
        var today = PlatformClock.Today();
        // Both windows include today, so from30 spans 30 days and from7 spans 7: with today on the
        // 31st, from30 is the 2nd and from7 the 25th.
        var from30 = today.AddDays(-29);
        var from7 = today.AddDays(-6);

        // Użytkownicy demo wykluczeni z KPI.
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // Aktywność dzienna per kanał.
        var activity = _db.ClientActivityDays.AsNoTracking().Where(a => !demoOwners.Contains(a.UserId));
        // Counts rows per day and channel, not distinct users, for the chart series built below.
        var daily = await activity.Where(a => a.Day >= from30)
            .GroupBy(a => new { a.Day, a.Channel })
            .Select(g => new { g.Key.Day, g.Key.Channel, Count = g.Count() })
            .ToListAsync(ct);
        // Each call is a separate query. A channel with no activity is absent from the dictionary,
        // so GetValueOrDefault below turns it into 0.
        var last30 = await ActiveUsersByChannelAsync(from30, ct);
        var last7 = await ActiveUsersByChannelAsync(from7, ct);
        var lastToday = await ActiveUsersByChannelAsync(today, ct);

        // Aktywni: dziś / 7 / 30 dni (<see cref="PeopleActiveDto"/>).
        var active = await activity.Where(a => a.Day >= from30).GroupBy(_ => 1)
            .Select(g => new
            {
                Today = g.Where(a => a.Day == today).Select(a => a.UserId).Distinct().Count(),
                Last7 = g.Where(a => a.Day >= from7).Select(a => a.UserId).Distinct().Count(),
                Last30 = g.Select(a => a.UserId).Distinct().Count(),
            })
            .SingleOrDefaultAsync(ct);

        // Najstarszy zapis aktywności; bez danych — dziś.
        var firstDay = await _db.ClientActivityDays.AsNoTracking().OrderBy(a => a.Day).Select(a => (DateOnly?)a.Day).FirstOrDefaultAsync(ct);
        // This query has no demo filter, so a demo account's activity can set the start date.
        var trackedSince = firstDay ?? today;
        // Lists every ClientChannel value, so channels without activity still appear with zeros.
        var usage = Enum.GetValues<ClientChannel>()
            .Select(ch => new ChannelUsageDto(ch, lastToday.GetValueOrDefault(ch), last7.GetValueOrDefault(ch), last30.GetValueOrDefault(ch))).ToList();
        // Runs newest first, starting at today. Days before from30 are not in the daily query's
        // results, so they get 0 for every channel.
        var days = Enumerable.Range(0, MaxGrantedTrialDays).Select(i => today.AddDays(-i))
            .Select(d => new ChannelDayDto(d, DayCount(d, ClientChannel.Web), DayCount(d, ClientChannel.Mobile),
                DayCount(d, ClientChannel.Desktop))).ToList();
        int DayCount(DateOnly d, ClientChannel ch) => daily.Where(x => x.Day == d && x.Channel == ch).Sum(x => x.Count);

        // Licencje aktywne i nieodwołane: tylko komputer / tylko telefon / oba.
        var seen = DateTimeOffset.UtcNow.AddDays(-30);
        // Grouping on a constant gives one group or none, so the result is null when no licence
        // matches and the counts fall back to 0. A licence with both limits at 0 or below counts
        // only toward All.
        var seats = await _db.DesktopLicenses.AsNoTracking().Where(l => l.Status == DesktopLicenseStatus.Active && l.RevokedAtUtc == null)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                All = g.Count(),
                Desktop = g.Count(l => l.MaxDevices > 0 && l.MaxMobileDevices <= 0),
                Phone = g.Count(l => l.MaxDevices <= 0 && l.MaxMobileDevices > 0),
                Combo = g.Count(l => l.MaxDevices > 0 && l.MaxMobileDevices > 0),
            })
            .SingleOrDefaultAsync(ct);

        // Aktywne instalacje wg platformy; widziane w ostatnich 30 dniach.
        var byPlatform = await _db.DesktopActivations.AsNoTracking().Where(a => a.DeactivatedAtUtc == null)
            .GroupBy(a => a.Platform)
            .Select(g => new { Platform = g.Key, Seats = g.Count(), Seen = g.Count(a => a.LastSeenAtUtc >= seen) })
            .ToListAsync(ct);
        // Matches a platform by exact name or by prefix, so "windows" also takes any platform name
        // that begins with it. The status flag picks the seen-in-the-last-30-days count instead of
        // all active seats.
        int Seats(string p, bool status) => byPlatform.Where(x => x.Platform == p || x.Platform.StartsWith(p))
            .Sum(x => status ? x.Seen : x.Seats);

        return new ChannelStatsDto(
            usage,
            days,
            new LicenceDevicesDto(seats?.All ?? 0, seats?.Desktop ?? 0, seats?.Phone ?? 0, seats?.Combo ?? 0,
                Seats("windows", false), Seats("android", false), Seats("windows", true), Seats("android", true)),
            trackedSince,
            new PeopleActiveDto(active?.Today ?? 0, active?.Last7 ?? 0, active?.Last30 ?? 0));
    }

    /// <summary>Distinct users per client channel active on or after a platform-clock day; demo
    /// accounts are left out.</summary>
    private async Task<Dictionary<ClientChannel, int>> ActiveUsersByChannelAsync(DateOnly from, CancellationToken ct)
    {
        // Recomputed on each call instead of using the caller's demoOwners.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        return await _db.ClientActivityDays.AsNoTracking()
            .Where(a => a.Day >= from && !demoOwners.Contains(a.UserId))
            .GroupBy(a => a.Channel)
            .Select(g => new { g.Key, Users = g.Select(a => a.UserId).Distinct().Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Users, ct);
    }
}
