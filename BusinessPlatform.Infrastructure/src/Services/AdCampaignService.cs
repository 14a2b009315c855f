/*
 * Records daily ad spend per campaign from two inputs, a paged pull of Meta's insights API and
 * hand-entered figures, and reports that spend beside the sign-ups, trials, paying users and
 * verified revenue attributed to each campaign. Both inputs go through UpsertAsync, which only
 * stages changes on the injected AppDbContext; SyncMetaAsync and SaveSpendAsync each commit them
 * with one SaveChangesAsync at the end. ReportAsync loads spend, attribution and subscription data
 * for the chosen window, then merges spend and sign-ups in memory under a shared (platform,
 * normalised campaign name) key. The platform for a sign-up is inferred by PlatformOf from click
 * id, source and medium.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Keeps track of what merchants spend on ads, per campaign and day.
///
/// The spend is either pulled from Meta's insights API or entered by hand for Google/TikTok/wherever;
/// both write to the same <see cref="AdCampaignSpend"/> table.
///
/// utm_campaign is the join key. Campaign names are stored as the merchant typed them and matched
/// case-insensitively.
/// </summary>
public sealed partial class AdCampaignService : IAdCampaignService
{
    /// <summary>
    /// The only platform values SaveSpendAsync accepts, compared after the input is trimmed and
    /// lowercased.
    /// </summary>
    private static readonly string[] Platforms = ["meta", "google", "tiktok", "linkedin", "other"];

    private readonly AppDbContext _db;
    private readonly ITrackingSettings _settings;
    private readonly IHttpClientFactory _http;
    private readonly MetaMarketingOptions _meta;
    private readonly Microsoft.Extensions.Logging.ILogger<AdCampaignService> _log;

    public AdCampaignService(AppDbContext db, ITrackingSettings settings, IHttpClientFactory http,
        IOptions<MetaMarketingOptions> meta, Microsoft.Extensions.Logging.ILogger<AdCampaignService> log)
    {
        _db = db;
        _settings = settings;
        _http = http;
        _meta = meta.Value;
        _log = log;
    }

    /// <summary>
    /// Needs both an account id and a non-blank token; the Meta sync and the report's configured
    /// flag both depend on it.
    /// </summary>
    private bool MetaConfigured =>
        !string.IsNullOrWhiteSpace(_settings.Effective.MetaAdAccountId) && !string.IsNullOrWhiteSpace(MetaToken);

    /// <summary>
    /// Falls back to the general access token only when the ads token is null, not when it is
    /// empty.
    /// </summary>
    private string MetaToken => _settings.Effective.MetaAdsToken ?? _settings.Effective.MetaAccessToken;

    /// <summary>
    /// Spend per campaign beside what it brought in: sign-ups attributed to the campaign (first or
    /// last touch), how many of them trialled or paid, and their verified revenue. A campaign with
    /// spend and no sign-ups, or sign-ups and no spend, still gets its row.
    /// </summary>
    public async Task<CampaignReportDto> ReportAsync(int days, bool firstTouch, CancellationToken ct)
    {
        // Keeps the window between 1 and 365 days, so 0 becomes 1 and 1000 becomes 365.
        days = Math.Clamp(days, 1, 365);
        var sinceUtc = DateTimeOffset.UtcNow.AddDays(-days);
        // Spend rows carry only a date, so they are filtered from the start of the cutoff's UTC
        // day, while sign-ups below use the exact cutoff instant.
        var sinceDay = DateOnly.FromDateTime(sinceUtc.UtcDateTime);

        var spend = await _db.AdCampaignSpends.AsNoTracking()
            .Where(s => s.Date >= sinceDay)
            .Select(s => new { s.Platform, s.CampaignName, s.Spend, s.Clicks, s.Impressions, s.Source, s.UpdatedAtUtc })
            .ToListAsync(ct);

        // First or last touch is chosen inside the query; sign-ups with a blank campaign are
        // dropped only after loading, in memory.
        var signups = (await _db.MarketingAttributions.AsNoTracking()
                .Where(a => a.CreatedAtUtc >= sinceUtc)
                .Select(a => new
                {
                    a.UserId,
                    Campaign = firstTouch ? a.FirstCampaign : a.LastCampaign,
                    Source = firstTouch ? a.FirstSource : a.LastSource,
                    Medium = firstTouch ? a.FirstMedium : a.LastMedium,
                    ClickType = firstTouch ? a.FirstClickType : a.LastClickType,
                })
                .ToListAsync(ct))
            .Where(a => !string.IsNullOrWhiteSpace(a.Campaign))
            .ToList();

        var users = signups.Select(a => a.UserId).Distinct().ToList();
        // Paid sums a subscription's verified payment amounts, and the nullable cast makes an
        // empty set give 0; Payments counts the same payments.
        var subs = await _db.Subscriptions.AsNoTracking()
            .Where(s => users.Contains(s.OwnerUserId))
            .Select(s => new
            {
                s.OwnerUserId,
                s.Status,
                Paid = _db.SubscriptionPayments.Where(p => p.SubscriptionId == s.Id && p.Status == PaymentVerificationStatus.Verified)
                    .Sum(p => (decimal?)p.Amount) ?? 0m,
                Payments = _db.SubscriptionPayments.Count(p => p.SubscriptionId == s.Id && p.Status == PaymentVerificationStatus.Verified),
            })
            .ToListAsync(ct);

        // Keying on the normalised name lets spend for "Summer Sale" and sign-ups tagged " summer
        // sale" on the same platform land in one row.
        var rows = new Dictionary<(string Platform, string Key), CampaignRow>();
        // Spend rows keep their stored platform, and the first stored spelling becomes the display
        // name; the final true flag marks rows that had spend.
        foreach (var g in spend.GroupBy(s => (s.Platform, Key(s.CampaignName))))
            rows[g.Key] = new CampaignRow(g.Key.Platform, g.First().CampaignName, g.Sum(s => s.Spend),
                g.Sum(s => s.Clicks), g.Sum(s => s.Impressions), 0, 0, 0, 0m, true);

        // A sign-up whose platform cannot be inferred is counted under "other", so an organic
        // Google visit with a campaign tag ends up there.
        foreach (var g in signups.GroupBy(a => (PlatformOf(a.Source, a.Medium, a.ClickType) ?? "other", Key(a.Campaign))))
        {
            var ids = g.Select(a => a.UserId).ToHashSet();
            var own = subs.Where(s => ids.Contains(s.OwnerUserId)).ToList();
            // Reuses the spend row when one exists, otherwise starts a zero-spend row flagged
            // false, and then overwrites only the sign-up figures.
            var row = rows.GetValueOrDefault(g.Key)
                      ?? new CampaignRow(g.Key.Item1, g.First().Campaign!.Trim(), 0m, 0, 0, 0, 0, 0, 0m, false);
            // Trials counts owners with a Trialing subscription, Paying counts owners with at
            // least one verified payment whatever their status, and Revenue sums every verified
            // payment of these users.
            rows[g.Key] = row with
            {
                Signups = g.Select(a => a.UserId).Distinct().Count(),
                Trials = own.Where(s => s.Status == SubscriptionStatus.Trialing).Select(s => s.OwnerUserId).Distinct().Count(),
                Paying = own.Where(s => s.Payments > 0).Select(s => s.OwnerUserId).Distinct().Count(),
                Revenue = own.Sum(s => s.Paid),
            };
        }

        // Newest update time among Meta API rows in the window, or null when there are none.
        var lastSync = spend.Where(s => s.Platform == "meta" && s.Source == "api")
            .Select(s => (DateTimeOffset?)s.UpdatedAtUtc).Max();
        // Ordered by spend, then by sign-ups, so unpaid campaigns with sign-ups follow the paid
        // ones.
        return new CampaignReportDto(days, firstTouch ? "first" : "last",
            rows.Values.OrderByDescending(r => r.Spend).ThenByDescending(r => r.Signups).ToList(),
            MetaConfigured, lastSync);
    }

    public async Task<Result<int>> SyncMetaAsync(int days, CancellationToken ct)
    {
        if (!MetaConfigured)
            return Error.Validation("Set the Meta ad account id (and an ads_read token) in Settings first.");

        var until = DateOnly.FromDateTime(DateTime.UtcNow);
        // The range runs from up to 90 days before today's UTC date until today; with days 3 on a
        // given day, since is three days earlier.
        var range = JsonSerializer.Serialize(new { since = until.AddDays(-Math.Clamp(days, 1, 90)).ToString("yyyy-MM-dd"),
                                                   until = until.ToString("yyyy-MM-dd") });

        // One row per campaign per day.
        var url = $"{_meta.BaseUrl}/{_meta.ApiVersion}/act_{_settings.Effective.MetaAdAccountId}/insights" +
                  "?level=campaign&time_increment=1&limit=500&fields=campaign_id,campaign_name,spend,clicks,impressions,account_currency" +
                  $"&time_range={Uri.EscapeDataString(range)}&access_token={Uri.EscapeDataString(MetaToken)}";

        var client = _http.CreateClient("AdCampaignService");
        int written = 0;
        try
        {
            // Follows paging.next until a page has none, so every page of results is staged before
            // saving.
            while (url is not null)
            {
                using var response = await client.GetAsync(url, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                // Returns at most the first 300 characters of Meta's response body, and rows
                // staged from earlier pages are not saved by this method.
                if (!response.IsSuccessStatusCode)
                    // This is where a wrong token, a mistyped account id, or an ads_read scope that
                    // was never granted shows up, and "Meta returned 403" says nothing about which.
                    return Error.Validation("Meta refused the insights request: " + body[..Math.Min(300, body.Length)]);

                // A body without a data array throws here and is reported through the catch below.
                using var doc = JsonDocument.Parse(body);
                var data = doc.RootElement.GetProperty("data");
                foreach (var row in data.EnumerateArray())
                {
                    var name = Str(row, "campaign_name");
                    // Rows with no campaign name or an unparsable date_start are skipped and not
                    // counted.
                    if (string.IsNullOrWhiteSpace(name) || !DateOnly.TryParse(Str(row, "date_start"), System.Globalization.CultureInfo.InvariantCulture, out var date)) continue;
                    // Unparsable spend, clicks or impressions become 0, and a missing currency
                    // falls back to "BDT".
                    await UpsertAsync("meta", Str(row, "campaign_id"), name, date,
                        decimal.TryParse(Str(row, "spend"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var sp) ? sp : 0m,
                        int.TryParse(Str(row, "clicks"), out var cl) ? cl : 0,
                        int.TryParse(Str(row, "impressions"), out var im) ? im : 0,
                        Str(row, "account_currency") ?? "BDT", "api", ct);
                    // Counts every row staged, whether it updates an existing row or adds a new
                    // one.
                    written++;
                }

                url = doc.RootElement.TryGetProperty("paging", out var paging) && paging.TryGetProperty("next", out var next)
                    ? next.GetString() : null;
            }

            // One save commits all pages together.
            await _db.SaveChangesAsync(ct);
            return Result.Success(written);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and returned as a validation error;
            // cancellation propagates.
            _log.LogWarning(ex, "Meta insights sync failed");
            return Error.Validation("Meta insights sync failed: " + ex.Message);
        }
    }

    public async Task<Result<bool>> SaveSpendAsync(SaveCampaignSpendInput input, CancellationToken ct)
    {
        // A null platform becomes an empty string, which fails the check below.
        var platform = input.Platform?.Trim().ToLowerInvariant() ?? "";
        if (!Platforms.Contains(platform))
            return Error.Validation("Choose a platform.");
        if (string.IsNullOrWhiteSpace(input.CampaignName))
            return Error.Validation("Name the campaign exactly as its utm_campaign.");
        if (input.Spend < 0 || input.Clicks < 0 || input.Impressions < 0)
            return Error.Validation("Numbers cannot be negative.");

        // Manual entries pass no campaign id, so an id stored by an earlier Meta sync is kept.
        await UpsertAsync(platform, null, input.CampaignName.Trim(), input.Date,
            input.Spend, input.Clicks, input.Impressions, "BDT", "manual", ct);
        await _db.SaveChangesAsync(ct);
        return Result.Success(true);
    }

    /// <summary>
    /// Upserts by (platform, campaign, date). The change tracker's local rows are checked first, so
    /// a row added earlier in the same sync is found before the database is asked.
    /// </summary>
    private async Task UpsertAsync(string platform, string? id, string name, DateOnly date,
        decimal spend, int clicks, int impressions, string currency, string source, CancellationToken ct)
    {
        // Truncating before the lookup makes the match use the same 200-character form that is
        // stored.
        name = name.Length > 200 ? name[..200] : name;
        // Without the local check, a key seen twice before saving would be added twice, because
        // the database query does not see unsaved rows. The name comparison here is exact, not the
        // report's case-insensitive key.
        var existing = _db.AdCampaignSpends.Local.FirstOrDefault(
                x => x.Platform == platform && x.CampaignName == name && x.Date == date)
            ?? await _db.AdCampaignSpends.FirstOrDefaultAsync(
                x => x.Platform == platform && x.CampaignName == name && x.Date == date, ct);

        if (existing is null)
        {
            existing = new AdCampaignSpend { Platform = platform, CampaignName = name, Date = date };
            _db.AdCampaignSpends.Add(existing);
        }

        // A null id keeps whatever campaign id the row already had.
        existing.CampaignId = id ?? existing.CampaignId;
        existing.Spend = spend;
        existing.Clicks = clicks;
        existing.Impressions = impressions;
        // Currency is cut to three characters.
        existing.Currency = currency.Length > 3 ? currency[..3] : currency;
        existing.Source = source;
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// String values come back unchanged, other kinds as their JSON text (a number 12 gives "12"),
    /// and a missing property gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) : null;

    /// <summary>
    /// Null becomes an empty key; "  Spring " and "spring" both give "spring".
    /// </summary>
    private static string Key(string? campaign) => (campaign ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Mediums that only describe an ad click. "social" is deliberately excluded: a link shared on
    /// a Facebook page with medium=social is an organic post, not an ad.
    /// </summary>
    private static bool IsPaidMedium(string? medium) =>
        medium?.Trim().ToLowerInvariant() is "cpc" or "cpm" or "ppc" or "ads" or "paid" or "paid_social" or "paidsocial" or "display";

    /// <summary>
    /// Click ids are checked first and matched exactly; then the source. For example, "ig" gives
    /// meta, "google" with medium "organic" gives null, and an unknown source with "cpc" gives
    /// "other".
    /// </summary>
    private static string? PlatformOf(string? source, string? medium, string? clickType)
    {
        // The ad network watermarked the visit itself, which is a stronger signal than anything in
        // the (possibly absent) utm fields.
        switch (clickType)
        {
            case "fbclid": return "meta";
            case "gclid" or "wbraid" or "gbraid": return "google";
            case "ttclid": return "tiktok";
            case "msclkid": return "other";
        }

        var s = (source ?? "").ToLowerInvariant();
        if (s.Contains("facebook") || s.Contains("instagram") || s is "fb" or "ig" or "meta") return "meta";
        if (s.Contains("tiktok")) return "tiktok";
        if (s.Contains("linkedin")) return "linkedin";
        if (s.Contains("google") || s.Contains("youtube"))
            return IsPaidMedium(medium) ? "google" : null;

        return IsPaidMedium(medium) ? "other" : null;
    }
}
