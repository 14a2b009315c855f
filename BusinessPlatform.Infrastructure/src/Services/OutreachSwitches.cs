/*
 * Reads and writes the outreach automation switches, stored as key/value rows in the
 * PlatformSettings table, and reports recent automated send volume. LoadAsync reads only the keys
 * in Keys and turns missing values into defaults. SaveAsync writes only the fields the input
 * supplies. Flags are stored as the strings that FormatFlag produces, which are the strings Flag
 * reads back.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;
public static class OutreachSwitches
{
    public const string LifecycleEmailKey = "outreach.auto.lifecycle.email";
    public const string LifecycleSmsKey = "outreach.auto.lifecycle.sms";
    public const string CampaignEmailKey = "outreach.auto.campaign.email";
    public const string CampaignSmsKey = "outreach.auto.campaign.sms";

    /// <summary>
    /// The daily cap key is listed here so LoadAsync fetches it in the same query as the four
    /// flags.
    /// </summary>
    private static readonly string[] Keys =
    [
        LifecycleEmailKey, LifecycleSmsKey, CampaignEmailKey, CampaignSmsKey,
        "outreach.marketing.dailyCap"
    ];

    public static async Task<OutreachAutomationSwitches> LoadAsync(AppDbContext db, CancellationToken ct)
    {
        var rows = (await db.PlatformSettings.AsNoTracking()
            .Where(s => Keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct));

        // A missing or null row gives the fallback. Any other text is true only if it equals
        // "true" ignoring case, so "True" reads as true and "yes" or "1" read as false.
        bool Flag(string key, bool fallback) =>
            rows.TryGetValue(key, out var v) && v is not null
                ? string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                : fallback;

        return new OutreachAutomationSwitches(
            Flag(LifecycleEmailKey, false),
            Flag(LifecycleSmsKey, false),
            Flag(CampaignEmailKey, false),
            Flag(CampaignSmsKey, false),
            MarketingCap.Parse(rows.GetValueOrDefault("outreach.marketing.dailyCap")));
    }

    public static async Task SaveAsync(AppDbContext db, OutreachAutomationInput input, CancellationToken ct)
    {
        // A null input field adds nothing, so that stored setting is left unchanged.
        var wanted = new List<(string Key, string Value)>();
        if (input.LifecycleEmail is { } le) wanted.Add((LifecycleEmailKey, FormatFlag(le)));
        if (input.LifecycleSms is { } ls) wanted.Add((LifecycleSmsKey, FormatFlag(ls)));
        if (input.CampaignEmail is { } ce) wanted.Add((CampaignEmailKey, FormatFlag(ce)));
        if (input.CampaignSms is { } cs) wanted.Add((CampaignSmsKey, FormatFlag(cs)));
        if (input.MarketingDailyCap is { } cap)
            wanted.Add(("outreach.marketing.dailyCap",
                Math.Clamp(cap, 0, 10).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // When nothing was supplied, the method returns without querying or saving.
        if (wanted.Count == 0) return;

        var keys = wanted.Select(w => w.Key).ToList();
        // This query is tracked so that assigning row.Value below is picked up by
        // SaveChangesAsync.
        var existing = await db.PlatformSettings
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, ct);
        foreach (var (key, value) in wanted)
        {
            if (existing.TryGetValue(key, out var row)) row.Value = value;
            else db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value });
        }
        await db.SaveChangesAsync(ct);
    }

    internal static string FormatFlag(bool v) => v ? "true" : "false";

    /// <summary>
    /// Automated send volume over the trailing window: sent outreach messages whose
    /// Segment starts with "auto:", counted per channel, plus successful automated SMS log totals.
    /// </summary>
    public static async Task<OutreachAutomationUsage> UsageAsync(
        AppDbContext db, int days, CancellationToken ct)
    {
        // For example, days = 7 counts rows created within the last 7 days up to now.
        var since = DateTimeOffset.UtcNow.AddDays(-days);

        var emailSent = await db.OutreachMessages.AsNoTracking()
            .Where(m => m.CreatedAtUtc >= since
                && m.Status == OutreachStatus.Sent
                && m.Segment != null && m.Segment.StartsWith("auto:"))
            .GroupBy(m => m.Channel)
            .Select(g => new { Channel = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var smsTotals = await db.SmsLogs.AsNoTracking()
            .Where(l => l.CreatedAtUtc >= since
                && l.Source == SmsLogSource.Platform
                && l.Success)
            .GroupBy(_ => 1)
            .Select(g => new { Messages = g.Count(), Segments = g.Sum(l => l.Segments) })
            .OrderBy(t => t.Messages) // one group at most; ordered because EF refuses First without it in Development
            .FirstOrDefaultAsync(ct);

        return new OutreachAutomationUsage(
            days,
            emailSent.Where(a => a.Channel == OutreachChannel.Email).Sum(a => a.Count),
            emailSent.Where(a => a.Channel == OutreachChannel.Sms).Sum(a => a.Count),
            smsTotals?.Messages ?? 0,
            smsTotals?.Segments ?? 0);
    }
}
