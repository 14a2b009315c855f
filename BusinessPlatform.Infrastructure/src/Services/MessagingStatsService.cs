/*
 * Builds the platform's messaging statistics from the SMS, e-mail, outreach, campaign and
 * notification tables, caching each result for one minute. GetAsync returns month-to-date and
 * today counts per channel, and GetDayAsync returns one day's totals, per-source rows, platform
 * sends and busiest shops. Each loader awaits its EF Core queries one after another on the shared
 * context, groups and counts in the database, then assembles the DTOs in memory. Day and month
 * boundaries come from PlatformClock and are converted to UTC so they compare directly with the
 * stored UTC timestamps.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The platform's own messaging telemetry, built from the e-mail, outreach, push and SMS logs.
/// Counts are UTC, matching the log timestamps.
/// </summary>
public sealed class MessagingStatsService : IMessagingStatsService
{
    /// <summary>
    /// Shared by every query in both loaders; they are awaited one at a time because a DbContext
    /// does not support concurrent operations.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ICacheService _cache;

    public MessagingStatsService(AppDbContext db, ICacheService cache)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// The key is fixed, so all callers share one snapshot that can be up to a minute old;
    /// LoadAsync only runs when the cache has no entry.
    /// </summary>
    public Task<MessagingStatsDto> GetAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync("platform:messaging-stats:v2", TimeSpan.FromMinutes(1), LoadAsync, ct);

    /// <summary>
    /// The date is formatted into the key, so each calendar day has its own one-minute cache entry.
    /// </summary>
    public Task<MessageDayDto> GetDayAsync(DateOnly date, CancellationToken ct) =>
        _cache.GetOrSetAsync($"platform:messaging-day:v1:{date:yyyy-MM-dd}", TimeSpan.FromMinutes(1),
            c => LoadDayAsync(date, c), ct);

    /// <summary>
    /// One calendar day in the platform's time zone — totals per source, the platform's own
    /// sends, and the shops with the most traffic that day.
    /// </summary>
    private async Task<MessageDayDto> LoadDayAsync(DateOnly date, CancellationToken ct)
    {
        // Local midnight at the platform offset, converted to UTC; with an offset of +03:00, the
        // day starts at 21:00 UTC on the previous calendar day.
        var from = new DateTimeOffset(date, TimeOnly.MinValue, PlatformClock.Offset).ToUniversalTime();
        // Every query below uses the half-open window from <= t < to, so a row stamped exactly at
        // the next midnight belongs to the next day.
        var to = from.AddDays(1);

        // Pages sums segments for successful sends only, so a failed four-segment message adds one
        // to Failed and nothing to Pages.
        var sms = await _db.SmsLogs.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to)
            .GroupBy(x => x.Source)
            .Select(g => new
            {
                Source = g.Key,
                Sent = g.Count(x => x.Success),
                Failed = g.Count(x => !x.Success),
                Pages = g.Sum(x => x.Success ? x.Segments : 0)
            })
            .ToListAsync(ct);

        // Grouping also by Purpose lets each e-mail row be labelled by purpose instead of only by
        // source.
        var email = await _db.EmailLogs.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to)
            .GroupBy(x => new { x.Source, x.Purpose })
            .Select(g => new
            {
                g.Key.Source,
                g.Key.Purpose,
                Sent = g.Count(x => x.Success),
                Failed = g.Count(x => !x.Success)
            })
            .ToListAsync(ct);

        // Platform-sent SMS from the outreach ledger: automatic follow-ups versus console sends.
        var platformSms = await _db.OutreachMessages.AsNoTracking()
            .Where(m => m.Channel == OutreachChannel.Sms && m.SentAtUtc >= from && m.SentAtUtc < to
                     && m.Status == OutreachStatus.Sent)
            .GroupBy(m => m.Segment != null && m.Segment.StartsWith("auto:"))
            .Select(g => new { Auto = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Only recipients whose SMS outcome is Sent and whose send time falls inside the day are
        // counted.
        var campaign = await _db.PlatformCampaignRecipients.AsNoTracking()
            .CountAsync(r => r.SmsStatus == ChannelOutcome.Sent && r.SentAtUtc >= from && r.SentAtUtc < to, ct);

        // Only successful SMS tied to a shop count here; rows with no BusinessId are left out of
        // the per-shop table.
        var smsByShop = await _db.SmsLogs.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && x.BusinessId != null && x.Success)
            .GroupBy(x => x.BusinessId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count(), Pages = g.Sum(x => x.Segments) })
            .ToListAsync(ct);

        // Per-shop e-mail has no page count, so only successful sends are counted.
        var emailByShop = await _db.EmailLogs.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to && x.BusinessId != null && x.Success)
            .GroupBy(x => x.BusinessId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // SMS shops come first by pages, then e-mail shops by count, and Distinct keeps the first
        // position; with SMS pages A=40, B=10 and e-mail C=30, A=5, the order is A, B, C, capped
        // at 50 shops.
        var shopIds = smsByShop.OrderByDescending(x => x.Pages).Select(x => x.Id)
            .Concat(emailByShop.OrderByDescending(x => x.Count).Select(x => x.Id))
            .Distinct().Take(50).ToList();
        // Query filters are ignored so that shops hidden by global filters still get a name; ids
        // not found fall back to a dash below.
        var names = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => shopIds.Contains(b.Id))
            .Select(b => new { b.Id, b.Name })
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Overall totals add up the per-source groups; e-mail rows use Purpose when present,
        // otherwise the source name, and carry zero pages. The three platform rows are always
        // present, showing zero when nothing was sent.
        return new MessageDayDto(date,
            sms.Sum(x => x.Sent), sms.Sum(x => x.Failed), sms.Sum(x => x.Pages),
            email.Sum(x => x.Sent), email.Sum(x => x.Failed),
            sms.OrderByDescending(x => x.Sent)
                .Select(x => new MessageDayRow(GroupOf(x.Source), x.Source.ToString(), x.Sent, x.Failed, x.Pages))
                .ToList(),
            email.OrderByDescending(x => x.Sent)
                .Select(x => new MessageDayRow(GroupOf(x.Source), x.Purpose ?? x.Source.ToString(), x.Sent, x.Failed, 0))
                .ToList(),
            [
                new MessageDayRow("platform", "autoFollowUp", platformSms.Where(x => x.Auto).Sum(x => x.Count), 0, 0),
                new MessageDayRow("platform", "console", platformSms.Where(x => !x.Auto).Sum(x => x.Count), 0, 0),
                new MessageDayRow("platform", "campaign", campaign, 0, 0)
            ],
            shopIds.Select(id => new MessageBusinessRow(id,
                    names.GetValueOrDefault(id) ?? "—",
                    smsByShop.FirstOrDefault(x => x.Id == id)?.Count ?? 0,
                    smsByShop.FirstOrDefault(x => x.Id == id)?.Pages ?? 0,
                    emailByShop.FirstOrDefault(x => x.Id == id)?.Count ?? 0))
                .ToList());
    }

    private async Task<MessagingStatsDto> LoadAsync(CancellationToken ct)
    {
        // The month start and today's start are both taken in the platform's time zone and
        // converted to UTC.
        var now = DateTimeOffset.UtcNow;
        var month = PlatformClock.MonthStart(now).ToUniversalTime();
        var today = new DateTimeOffset(PlatformClock.Today(), TimeOnly.MinValue, PlatformClock.Offset).ToUniversalTime();

        // Month counts only successful deliveries, while Failed counts every failure since the
        // month began.
        var email = await _db.EmailDeliveries.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= month)
            .GroupBy(x => x.Kind)
            .Select(g => new
            {
                Kind = g.Key,
                Month = g.Count(x => x.Ok),
                Today = g.Count(x => x.Ok && x.CreatedAtUtc >= today),
                Failed = g.Count(x => !x.Ok)
            })
            .ToListAsync(ct);

        // A row qualifies if it was created or sent this month, so Failed also covers messages
        // created this month that never sent. Month and Today count only rows with status Sent.
        var outreach = await _db.OutreachMessages.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= month || (x.SentAtUtc != null && x.SentAtUtc >= month))
            .GroupBy(x => new { x.TemplateKey, x.Channel })
            .Select(g => new
            {
                Kind = g.Key.TemplateKey,
                g.Key.Channel,
                Month = g.Count(x => x.Status == OutreachStatus.Sent && x.SentAtUtc >= month),
                Today = g.Count(x => x.Status == OutreachStatus.Sent && x.SentAtUtc >= today),
                Failed = g.Count(x => x.Status == OutreachStatus.Failed)
            })
            .ToListAsync(ct);

        // Grouping on a constant gets all three counts in one query. When there are no notification email rows
        // this month there is no group, so the result is null and the counts below fall back to 0.
        // Query filters are ignored so that every shop's notification email logs are counted.
        var push = await _db.NotificationLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(x => x.CreatedAtUtc >= month && x.Channel == NotificationChannel.Email)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Month = g.Count(x => x.Status != NotificationStatus.Failed),
                Today = g.Count(x => x.Status != NotificationStatus.Failed && x.CreatedAtUtc >= today),
                Failed = g.Count(x => x.Status == NotificationStatus.Failed)
            })
            .SingleOrDefaultAsync(ct);

        // Parts adds up segments of successful sends and becomes the fourth value of the SMS
        // total.
        var sms = await _db.SmsLogs.AsNoTracking()
            .Where(x => x.CreatedAtUtc >= month)
            .GroupBy(x => x.Source)
            .Select(g => new
            {
                Source = g.Key,
                Month = g.Count(x => x.Success),
                Today = g.Count(x => x.Success && x.CreatedAtUtc >= today),
                Failed = g.Count(x => !x.Success),
                Parts = g.Sum(x => x.Success ? x.Segments : 0)
            })
            .ToListAsync(ct);

        // Sums today, month and failed counts across every template of one outreach channel;
        // outreach has no part count, so the fourth value is 0.
        MessageCountDto Totals(OutreachChannel channel)
        {
            var rows = outreach.Where(x => x.Channel == channel).ToList();
            return new MessageCountDto(rows.Sum(x => x.Today), rows.Sum(x => x.Month), rows.Sum(x => x.Failed), 0);
        }

        // Arguments are positional, so their order must match the DTO. Outreach kinds keep the
        // bare template key for e-mail and append " · " plus the channel for the others, so
        // templates shared across channels stay separate.
        return new MessagingStatsDto(
            new MessageCountDto(email.Sum(x => x.Today), email.Sum(x => x.Month), email.Sum(x => x.Failed), 0),
            Totals(OutreachChannel.Email),
            new MessageCountDto(push?.Today ?? 0, push?.Month ?? 0, push?.Failed ?? 0, 0),
            new MessageCountDto(sms.Sum(x => x.Today), sms.Sum(x => x.Month), sms.Sum(x => x.Failed), sms.Sum(x => x.Parts)),
            email.OrderByDescending(x => x.Month)
                .Select(x => new MessageKindCountDto(x.Kind, x.Month, x.Failed))
                .ToList(),
            outreach.OrderByDescending(x => x.Month)
                .Select(x => new MessageKindCountDto(
                    x.Channel == OutreachChannel.Email ? x.Kind : $"{x.Kind} · {x.Channel}", x.Month, x.Failed))
                .ToList(),
            Totals(OutreachChannel.Sms),
            Totals(OutreachChannel.WhatsApp),
            sms.OrderByDescending(x => x.Month)
                .Select(x => new MessageKindCountDto(x.Source.ToString(), x.Month, x.Failed))
                .ToList());
    }

    /// <summary>
    /// Customer and Device SMS count as business traffic, Otp as account traffic, and any other
    /// source falls into "other".
    /// </summary>
    private static string GroupOf(SmsLogSource s) => s switch
    {
        SmsLogSource.Customer or SmsLogSource.Device => "business",
        SmsLogSource.Platform => "platform",
        SmsLogSource.Otp => "account",
        _ => "other"
    };

    /// <summary>
    /// Marketing e-mail is reported under the platform group; any unlisted source falls into
    /// "other".
    /// </summary>
    private static string GroupOf(EmailLogSource s) => s switch
    {
        EmailLogSource.Business => "business",
        EmailLogSource.Marketing => "platform",
        EmailLogSource.Account => "account",
        _ => "other"
    };
}
