/*
 * Serves the admin side of SMS: a cached dashboard summary, updates to SMS pricing and cost
 * settings, and test sends through the gateway. The summary is built from platform settings, the
 * provider balance and message logs. Settings are string rows in PlatformSettings with keys
 * starting "sms.". They are read back with defaults, and some with clamps, when a row is missing
 * or unparsable. UpdateSettingsAsync removes the cached summary and the "sms:settings" entry, so
 * the next read sees the new values.
 */
#pragma warning disable CA1515
using System.Globalization;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SmsAdminService : ISmsAdminService
{
    private readonly AppDbContext _db;
    private readonly ISmsSender _gateway;
    private readonly IPlatformSettingsService _settings;
    private readonly SmsOptions _options;
    private readonly BusinessPlatform.Application.Abstractions.ICacheService _cache;
    /// <summary>
    /// Shared by GetSummaryAsync, which fills this entry, and UpdateSettingsAsync, which removes it
    /// after a change.
    /// </summary>
    private const string SummaryCacheKey = "sms:admin-summary";
    private readonly BusinessPlatform.Application.Abstractions.IUserDirectory _users;

    public SmsAdminService(
        AppDbContext db, ISmsSender gateway, IPlatformSettingsService settings, IOptions<SmsOptions> options, BusinessPlatform.Application.Abstractions.ICacheService cache, BusinessPlatform.Application.Abstractions.IUserDirectory users)
    { _users = users; _db = db; _gateway = gateway; _settings = settings; _options = options.Value; _cache = cache; }

    /// <summary>
    /// Prices message counts at the landed unit cost, rounding each cost to two decimals with
    /// midpoints away from zero. Profit is revenue minus both costs. With customer 1234, platform
    /// 10, landed 0.3525 and rev 500, the customer cost 434.985 becomes 434.99 and the platform
    /// cost 3.525 becomes 3.53, giving a profit of 61.48.
    /// </summary>
    private static SmsPnlDto BuildPeriod(decimal rev, int customer, int platform, decimal landed)
    {
        var customerCost = Math.Round(customer * landed, 2, MidpointRounding.AwayFromZero);
        var platformCost = Math.Round(platform * landed, 2, MidpointRounding.AwayFromZero);
        return new SmsPnlDto(rev, customer, customerCost, platform, platformCost, rev - customerCost - platformCost);
    }

    /// <summary>
    /// Loads only the four cost keys in one query. MaskingInUse is true only when the stored text
    /// equals "true", ignoring case.
    /// </summary>
    private async Task<(decimal NonMasking, decimal Masking, decimal Fee, bool MaskingInUse)> ReadCostSettingsAsync(CancellationToken ct)
    {
        var rows = await _db.PlatformSettings.Where(s =>
            s.Key == "sms.cost.non_masking"
            || s.Key == "sms.cost.masking"
            || s.Key == "sms.cost.gateway_fee_percent"
            || s.Key == "sms.cost.masking_in_use").AsNoTracking().ToListAsync(ct);
        var map = rows.ToDictionary(r => r.Key, r => r.Value);
        // A value is used only if its key exists, it parses in invariant culture and it is not
        // negative. Otherwise the SmsDefaults fallback applies, so "-1" or "abc" both give the
        // default.
        decimal Get(string key, decimal fallback)
        { return map.TryGetValue(key, out var raw) && decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : fallback; }
        return (
            nonMasking: Get("sms.cost.non_masking", SmsDefaults.CostNonMasking),
            masking: Get("sms.cost.masking", SmsDefaults.CostMasking),
            fee: Get("sms.cost.gateway_fee_percent", SmsDefaults.GatewayFeePercent),
            maskingInUse: map.TryGetValue("sms.cost.masking_in_use", out var mi) && string.Equals(mi, "true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns exactly 30 points, one per platform day, starting with the day that contains now
    /// minus 30 days. Days with no matching logs get a zero point, so the series has no gaps.
    /// </summary>
    private async Task<IReadOnlyList<SmsDailyPointDto>> DailySeriesAsync(DateTimeOffset now, CancellationToken ct)
    {
        var from = now.AddDays(-30);
        // Only non-customer logs with at least one segment are counted. Credits are summed from
        // Segments.
        var rows = await _db.SmsLogs.Where(n => n.Source != SmsLogSource.Customer && n.Segments > 0 && n.Success && n.CreatedAtUtc >= from).AsNoTracking()
            .Select(n => new { n.CreatedAtUtc, Credits = n.Segments, n.Success }).ToListAsync(ct);
        var firstDay = PlatformClock.DayOf(from);
        var byDay = rows.GroupBy(r => PlatformClock.DayOf(r.CreatedAtUtc)).ToDictionary(g => g.Key, g => new SmsDailyPointDto(g.Key, g.Count(), g.Sum(x => x.Credits), g.Count(x => !x.Success)));
        return Enumerable.Range(0, 30).Select(i => firstDay.AddDays(i)).Select(day => byDay.GetValueOrDefault(day, new SmsDailyPointDto(day, 0, 0, 0))).ToList();
    }

    /// <summary>
    /// Ranks businesses by summed customer-sent segments since from and keeps the top 8.
    /// </summary>
    private async Task<IReadOnlyList<SmsAccountUsageDto>> TopBusinessesAsync(DateTimeOffset from, CancellationToken ct)
    {
        var grouped = await _db.SmsLogs
            .Where(n => n.Source == SmsLogSource.Customer && n.BusinessId != null && n.Success && n.CreatedAtUtc >= from)
            .GroupBy(n => n.BusinessId!.Value)
            .Select(g => new { BusinessId = g.Key, Messages = g.Count(), Credits = g.Sum(x => x.Segments), Failed = g.Count(x => !x.Success) })
            .OrderByDescending(r => r.Credits).Take(8).ToListAsync(ct);

        var ids = grouped.Select(r => r.BusinessId).ToList();
        // Names are fetched in a second query for just those ids. A business missing from the
        // table is shown as "(deleted business)" instead of being dropped.
        var nameMap = await _db.Businesses.Where(b => ids.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        return grouped.Select(r => new SmsAccountUsageDto(r.BusinessId, nameMap.GetValueOrDefault(r.BusinessId) ?? "(deleted business)", r.Messages, r.Credits, r.Failed)).ToList();
    }

    /// <summary>
    /// Cached for five minutes because every computation calls the gateway for the provider balance
    /// and runs several database queries.
    /// </summary>
    public Task<SmsAdminSummaryDto> GetSummaryAsync(CancellationToken ct)
        => _cache.GetOrSetAsync(SummaryCacheKey, TimeSpan.FromMinutes(5), async c =>
        {
            var (sellRate, threshold, minTopUp, validityDays, validityTiers) = await ReadSettingsAsync(c);
            var balance = await _gateway.GetProviderBalanceAsync(c);
            var now = DateTimeOffset.UtcNow;
            // The month window starts at the platform month start converted to UTC, so monthly
            // economics line up with platform-day boundaries.
            var economics = await GetEconomicsAsync(now, PlatformClock.MonthStart(now).ToUniversalTime(), balance, sellRate, c);
            // Counts top-up orders still awaiting verification, shown as pending in the summary.
            var pending = await _db.SmsTopUpOrders.AsNoTracking().CountAsync(o => o.Status == PaymentVerificationStatus.Submitted, c);
            return new SmsAdminSummaryDto(balance, economics.OwedSms, economics.BalanceCoversSms, economics.ShortfallSms, economics.RechargeNeeded, economics.BalanceDays, pending, economics.Month, "BDT");
        }, ct);

    public async Task<SmsGatewayStatusDto> UpdateSettingsAsync(SmsSettingsInput input, CancellationToken ct)
    {
        // Out-of-range input is clamped, not rejected. For example, a rate of 0 is stored as 0.01
        // and 3 validity days as 7.
        var rate = Math.Clamp(input.DefaultRate, 0.01m, 100m);
        var threshold = Math.Clamp(input.LowBalanceThreshold, 0, 100000);
        var minTopUp = Math.Clamp(input.MinTopUpCredits, 1, 100000);
        var validityDays = Math.Clamp(input.PurchaseValidityDays, 7, 730);
        await _settings.SetAsync("sms.rate.default", rate.ToString(CultureInfo.InvariantCulture), ct);
        await _settings.SetAsync("sms.low_balance_threshold", threshold.ToString(), ct);
        await _settings.SetAsync("sms.topup.min_credits", minTopUp.ToString(), ct);
        await _settings.SetAsync("sms.purchase.validity_days", validityDays.ToString(), ct);
        var inv = CultureInfo.InvariantCulture;
        // The cost fields are optional: a null leaves the stored value untouched, while a supplied
        // value is clamped and written in invariant culture to match the invariant parse in
        // ReadCostSettingsAsync.
        if (input.CostNonMasking is { } nm) await _settings.SetAsync("sms.cost.non_masking", Math.Clamp(nm, 0.01m, 100m).ToString(inv), ct);
        if (input.CostMasking is { } ms) await _settings.SetAsync("sms.cost.masking", Math.Clamp(ms, 0.01m, 100m).ToString(inv), ct);
        if (input.GatewayFeePercent is { } gf) await _settings.SetAsync("sms.cost.gateway_fee_percent", Math.Clamp(gf, 0m, 20).ToString(inv), ct);
        if (input.MaskingInUse is { } mi) await _settings.SetAsync("sms.cost.masking_in_use", mi ? "true" : "false", ct);
        // Tiers pass through Parse and then Format, so what is stored is the normalized form, not
        // the raw input.
        if (input.PurchaseValidityTiers != null) await _settings.SetAsync("sms.purchase.validity_tiers", SmsValidity.Format(SmsValidity.Parse(input.PurchaseValidityTiers)), ct);
        // Both cache entries must be cleared after writing, or readers would see the old settings
        // for up to five minutes.
        await _cache.RemoveAsync("sms:settings", ct);
        await _cache.RemoveAsync(SummaryCacheKey, ct);
        return await GetStatusAsync(ct);
    }

    public async Task<SmsTestSendResultDto> SendTestAsync(SmsTestSendInput input, CancellationToken ct)
    {
        // A blank or whitespace body is replaced by a fixed test text.
        var body = string.IsNullOrWhiteSpace(input.Body) ? "Test message from your business platform. If you can read this, SMS is working." : input.Body;
        // Measured before validating the number, so even a rejected request reports encoding,
        // units and segments.
        var info = SmsSegments.Measure(body);
        var to = Msisdn.Normalize(input.To, _options.DefaultCountryCode);
        // Numbers are normalized with the configured default country code first. A failure returns
        // the raw input and makes no gateway call.
        if (to is null || !Msisdn.IsValidBdMobile(to))
            return new SmsTestSendResultDto(false, input.To, info.Encoding.ToString(), info.Units, info.Segments, null, "Enter a valid mobile number, e.g. 01712345678.", null);
        // The scope, with source Test, stays open until the method returns, covering the send.
        using var account = SmsLogScope.Begin(SmsLogSource.Test);
        var result = await _gateway.SendAsync(new SmsMessage(to, body), ct);
        return new SmsTestSendResultDto(result.Success, to, info.Encoding.ToString(), info.Units, info.Segments, result.MessageId, result.Error, result.ErrorCode);
    }

    private async Task<(decimal Rate, int Threshold, int MinTopUp, int ValidityDays, string ValidityTiers)> ReadSettingsAsync(CancellationToken ct)
    {
        // One query loads every "sms."-prefixed row, and each value is then looked up by key.
        var rows = await _db.PlatformSettings.Where(s => s.Key.StartsWith("sms.")).AsNoTracking().ToListAsync(ct);
        var map = rows.ToDictionary(r => r.Key, r => r.Value);
        // The rate falls back to SmsDefaults.RatePerSms when it is missing or unparsable, and is
        // clamped to 0.01–100 when parsed. The integer settings default to 200, 100 and 365 and
        // are not clamped here.
        var rate = map.TryGetValue("sms.rate.default", out var rawRate) && decimal.TryParse(rawRate, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0.01m, 100m) : SmsDefaults.RatePerSms;
        var threshold = map.TryGetValue("sms.low_balance_threshold", out var rawThr) && int.TryParse(rawThr, out var thr) ? thr : 200;
        var minTopUp = map.TryGetValue("sms.topup.min_credits", out var raw) && int.TryParse(raw, out var mt) ? mt : 100;
        var validityDays = map.TryGetValue("sms.purchase.validity_days", out var rawValidity) && int.TryParse(rawValidity, out var vd) ? vd : 365;
        // When the tiers key is missing, null is passed to Parse.
        return (rate, threshold, minTopUp, validityDays, SmsValidity.Format(SmsValidity.Parse(map.GetValueOrDefault("sms.purchase.validity_tiers"))));
    }
}
