using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// <c>messaging_queue</c> — pollable, nothing-sent-yet work: rules due, campaigns queued,
/// outreach pending. The due date shown for a rule is computed with the scheduler's window math.
/// </summary>
public sealed class MessagingQueueService : IMessagingQueueService
{
    private readonly AppDbContext _db;
    private const int MaxRows = 200;
    /// <summary>
    /// Fixed UTC+6 with no daylight-saving rule, so day boundaries and send hours are computed
    /// against this single offset.
    /// </summary>
    private static readonly TimeSpan Dhaka = TimeSpan.FromHours(6);
    // Quiet-hours window the per-rule SendHour is clamped into.
    internal const int FirstHour = 9;
    /// <summary>
    /// Inclusive last hour. Together with the one-minute offset, the latest possible send is 20:01
    /// local.
    /// </summary>
    internal const int LastHour = 20;

    public MessagingQueueService(AppDbContext db) => _db = db;

    public async Task<MessagingQueueDto> GetAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;

        // Reminder rules of active, un-deleted shops — enabled rules first, then by shop name.
        var ruleRows = await _db.DueReminderRules.AsNoTracking().IgnoreQueryFilters()
            .Join(_db.Businesses.AsNoTracking().IgnoreQueryFilters(),
                r => r.BusinessId, b => b.Id, (r, b) => new { r, b })
            .Where(x => !x.b.IsDeleted && x.b.IsActive)
            .OrderByDescending(x => x.r.Enabled)
            .ThenBy(x => x.b.Name)
            .Select(x => new
            {
                x.r.BusinessId, x.b.Name, x.b.OwnerUserId, x.r.Enabled,
                x.r.SendHour, x.r.LastRunOn, x.r.LastRunSent, x.r.LastRunCredits, x.r.LastRunError
            })
            .Take(MaxRows).ToListAsync(ct);

        // Wallets are fetched only for owners on the capped rule page, so at most MaxRows distinct
        // owners go into the IN list.
        var owners = ruleRows.Select(r => r.OwnerUserId).Distinct().ToList();
        var wallets = await _db.SmsWallets.AsNoTracking().Where(w => owners.Contains(w.OwnerUserId))
            .Select(w => new { w.OwnerUserId, w.IncludedRemaining, w.PurchasedRemaining, w.PeriodEndUtc, w.PurchasedExpiresAtUtc })
            .ToListAsync(ct);
        // Credits are summed across all wallets of an owner. A bucket whose expiry has passed
        // counts as zero, e.g. 30 included (expired) + 50 purchased (valid) = 50 usable.
        var credits = wallets.GroupBy(w => w.OwnerUserId).ToDictionary(g => g.Key,
            g => g.Sum(w => (w.PeriodEndUtc is { } e && e <= now ? 0 : w.IncludedRemaining)
               + (w.PurchasedExpiresAtUtc is { } x && x <= now ? 0 : w.PurchasedRemaining)));

        var reminderRulesBoard = ruleRows.Select(r => new DueReminderQueueRow(
            r.BusinessId, r.Name, r.OwnerUserId, r.Enabled, r.SendHour, r.LastRunOn,
            r.LastRunSent, r.LastRunCredits, r.LastRunError,
            r.Enabled ? NextReminderRun(now, r.SendHour, r.LastRunOn) : null,
            credits.GetValueOrDefault(r.OwnerUserId))).ToList();

        // Campaigns sitting in the queue: scheduled, of un-deleted shops — queued, or drafts due within the last week.
        var weekAgo = now.AddDays(-7);
        // Join the owning shop — a platform operator needs the workspace a shop campaign belongs to.
        var shopCampaigns = await _db.Campaigns.AsNoTracking().IgnoreQueryFilters()
            .Join(_db.Businesses.AsNoTracking().IgnoreQueryFilters(),
                c => c.BusinessId, b => b.Id, (c, b) => new { c, b })
            .Where(x => !x.b.IsDeleted && x.c.ScheduledAtUtc != null
                && (x.c.Status == CampaignStatus.Scheduled
                    || (x.c.Status == CampaignStatus.Draft
                        && x.c.ScheduledAtUtc <= now && x.c.ScheduledAtUtc >= weekAgo)))
            .OrderBy(x => x.c.ScheduledAtUtc)
            .Select(x => new ShopCampaignQueueRow(x.c.Id, x.c.BusinessId, x.b.Name, x.c.Name,
                x.c.Status == CampaignStatus.Draft, x.c.ScheduledAtUtc))
            .Take(MaxRows).ToListAsync(ct);

        // Platform campaigns queued or running, with the count of recipients not yet done.
        var platformCampaigns = await _db.OutreachCampaigns.AsNoTracking()
            .Where(c => c.Status == PlatformCampaignStatus.Scheduled || c.Status == PlatformCampaignStatus.Sending)
            .OrderBy(c => c.ScheduledAtUtc)
            .Select(c => new PlatformCampaignQueueRow(c.Id, c.Name, c.Status == PlatformCampaignStatus.Sending,
                c.ScheduledAtUtc, c.RecipientCount,
                _db.PlatformCampaignRecipients.Count(r => r.CampaignId == c.Id && !r.IsDone)))
            .Take(MaxRows).ToListAsync(ct);

        // Outreach pending: queued + retrying rows, plus what's failed this week for a sanity read.
        var pending = await _db.OutreachMessages.AsNoTracking()
            .CountAsync(m => m.Status == OutreachStatus.Queued || m.Status == OutreachStatus.Sending, ct);
        // Only failures created in the last seven days are counted, using the same cutoff as the
        // draft-campaign window.
        var failedWeek = await _db.OutreachMessages.AsNoTracking()
            .CountAsync(m => m.Status == OutreachStatus.Failed && m.CreatedAtUtc >= weekAgo, ct);

        return new MessagingQueueDto(reminderRulesBoard, shopCampaigns, platformCampaigns,
            new OutreachQueueCounts(pending, failedWeek));
    }

    /// <summary>
    /// The next moment a rule at this <paramref name="sendHour"/> (clamped into the 09:01–20:01
    /// quiet-hours window) would fire.
    /// </summary>
    internal static DateTimeOffset NextReminderRun(DateTimeOffset nowUtc, int sendHour, DateOnly? lastRunOn)
    {
        var dhaka = nowUtc.ToOffset(Dhaka);
        // The calendar date is taken from the local clock, not UTC, so around 18:00 UTC "today"
        // already means the next day here.
        var today = DateOnly.FromDateTime(dhaka.DateTime);
        // An out-of-range SendHour is moved to the nearest edge, e.g. 6 becomes 9 and 23 becomes
        // 20.
        int hour = Math.Clamp(sendHour, FirstHour, LastHour);

        // Today already ran — the next window is tomorrow.
        if (lastRunOn is { } day && day >= today)
            return ToDhaka(today.AddDays(1), hour).ToUniversalTime();

        // Every send instant is one minute past the hour, e.g. hour 9 gives 09:01 local, 03:01
        // UTC.
        var sendInstant = ToDhaka(today, hour);
        if (dhaka < sendInstant)                         // before this window today
            return sendInstant.ToUniversalTime();

        // After the send instant today and not yet run: the next tick at one minute past the hour,
        // as long as it still falls today within the window.
        var ticks = new DateTimeOffset(dhaka.Year, dhaka.Month, dhaka.Day, dhaka.Hour, 1, 0, Dhaka);
        // The hour-start tick can equal or precede now (e.g. 14:01 when it is 14:30), so step to
        // the next hour, 15:01. After 20:01 the tick lands at 21:01 and the check below pushes the
        // run to tomorrow.
        if (ticks <= dhaka) ticks = ticks.AddHours(1);
        // The date check catches a 23:xx now rolling the tick past midnight, which would otherwise
        // be read as a same-day run.
        return ticks.Hour <= LastHour && DateOnly.FromDateTime(ticks.DateTime) == today
            ? ticks.ToUniversalTime()
            : ToDhaka(today.AddDays(1), hour).ToUniversalTime();
    }

    private static DateTimeOffset ToDhaka(DateOnly day, int hour)
        => new(day.ToDateTime(new TimeOnly(hour, 1)), Dhaka);
}
