using System.Globalization;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The daily send cap on MARKETING campaigns, enforced per recipient for EVERY
/// sender (tenant and platform): a user who has already been sent
/// <c>outreach.marketing.dailyCap</c> marketing campaigns today (platform time) is
/// skipped, however many other campaigns want them.
/// <para>
/// Transactional campaigns are never counted and never skipped. The cap is set by an
/// administrator in System Settings; zero turns it off.
/// </para>
/// </summary>
public static class MarketingCap
{
    /// <summary>The platform setting key that holds the cap.</summary>
    public const string DailyCapKey = "outreach.marketing.dailyCap";

    /// <summary>The cap used when the setting is missing or unreadable.</summary>
    public const int DefaultDailyCap = 1;

    /// <summary>The hard ceiling on the setting; a mis-keyed "300" must not spam an account.</summary>
    public const int MaxDailyCap = 10;

    /// <summary>
    /// Reads the cap, parsing it and clamping it to the range the administrator may set.
    /// <para>
    /// A missing or unparseable value falls back to the default of 1; an over-sized one
    /// is clamped to <see cref="MaxDailyCap"/>.
    /// </para>
    /// </summary>
    /// <param name="db">The db.</param>
    /// <param name="ct">The ct.</param>
    public static async Task<int> LoadAsync(AppDbContext db, CancellationToken ct)
        => Parse(await db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key == DailyCapKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct));

    /// <summary>
    /// Parses a cap value, clamping it to the range the administrator may set.
    /// Anything unparseable is the default rather than zero.
    /// </summary>
    /// <param name="raw">The raw.</param>
    public static int Parse(string? raw)
    {
        // Parsing uses the invariant culture, so the stored value reads the same whatever the
        // server's locale is.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cap))
        {
            return DefaultDailyCap;
        }
        // Negative values clamp to 0, which turns the cap off; values above the ceiling become 10.
        return Math.Clamp(cap, 0, MaxDailyCap);
    }

    /// <summary>The start of <paramref name="now"/>'s day in platform time, expressed in UTC.</summary>
    /// <param name="now">The now.</param>
    public static DateTimeOffset DayStart(DateTimeOffset now)
    {
        // The day boundary is midnight at the platform offset, not UTC: with an offset of +3,
        // 22:30 UTC already falls on the next platform day.
        var mecca = now.ToOffset(PlatformClock.Offset);
        var start = new DateTimeOffset(
            mecca.Year, mecca.Month, mecca.Day, 0, 0, 0, PlatformClock.Offset);
        return start.ToUniversalTime();
    }

    /// <summary>
    /// How many sends each of <paramref name="userIds"/> has already had so far today
    /// (platform time) — the cap's measure — keyed by user, a missing key meaning zero.
    /// Campaign recipients count only when the campaign is marketing.
    /// </summary>
    /// <returns>The per-user counts of today's sends.</returns>
    /// <param name="exceptCampaign">
    /// A campaign whose recipient rows are not counted, so that a campaign being topped up
    /// is not held back by its own earlier sends.
    /// </param>
    public static async Task<Dictionary<Guid, int>> TodayAsync(
        AppDbContext db,
        IReadOnlyCollection<Guid> userIds,
        DateTimeOffset now,
        CancellationToken ct,
        Guid? exceptCampaign = null)
    {
        // With no users there is nothing to count, so both database queries are skipped.
        if (userIds.Count == 0)
        {
            return [];
        }
        // Duplicate ids are dropped before they go into the query's IN list.
        var ids = userIds.Distinct().ToList();
        var since = DayStart(now);
        // The window is half-open, so a send stamped exactly at the next midnight counts toward
        // tomorrow.
        var until = since.AddDays(1);

        // Outreach messages count on email and SMS, whatever their campaign kind; failed ones are
        // left out, so a failed send never uses up a user's allowance for the day.
        var messages = await db.OutreachMessages.AsNoTracking()
            .Where(m => ids.Contains(m.RecipientUserId)
                && m.CreatedAtUtc >= since
                && m.CreatedAtUtc < until
                && (m.Channel == OutreachChannel.Email
                    || m.Channel == OutreachChannel.Sms)
                && m.Status != OutreachStatus.Failed)
            .GroupBy(m => m.RecipientUserId)
            .Select(g => new { UserId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Only marketing rows that actually went out on SMS or email count; a row sent on neither
        // channel does not.
        var campaigns = await db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => r.UserId != null
                && ids.Contains(r.UserId.Value)
                && r.IsMarketing
                && r.SentAtUtc != null
                && r.SentAtUtc >= since
                && r.SentAtUtc < until
                && (r.SmsStatus == ChannelOutcome.Sent
                    || r.EmailStatus == ChannelOutcome.Sent)
                && (exceptCampaign == null || r.CampaignId != exceptCampaign))
            .GroupBy(r => r.UserId!.Value)
            .Select(g => new { UserId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var counts = new Dictionary<Guid, int>();
        // A user found by both queries gets the two counts added, e.g. 1 message plus 1 campaign
        // row gives 2.
        foreach (var row in messages.Concat(campaigns))
        {
            counts[row.UserId] = counts.GetValueOrDefault(row.UserId) + row.Count;
        }
        return counts;
    }

    /// <summary>Whether a user's <paramref name="sentToday"/> has reached the cap.</summary>
    /// <returns>True if it has.</returns>
    /// <param name="cap">Cap.</param>
    /// <param name="sentToday">Sent Today.</param>
    public static bool Reached(int cap, int sentToday) => cap > 0 && sentToday >= cap;
}
