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

public sealed class SmsAdminService : ISmsAdminService
{
    private readonly AppDbContext _db;
    private readonly ISmsSender _gateway;
    private readonly IPlatformSettingsService _settings;
    private readonly SmsOptions _options;
    private readonly BusinessPlatform.Application.Abstractions.ICacheService _cache;
    private const string SummaryCacheKey = "sms:admin-summary";
    private readonly BusinessPlatform.Application.Abstractions.IUserDirectory _users;

    public SmsAdminService(
        AppDbContext db, ISmsSender gateway, IPlatformSettingsService settings, IOptions<SmsOptions> options, BusinessPlatform.Application.Abstractions.ICacheService cache, BusinessPlatform.Application.Abstractions.IUserDirectory users)
    { _users = users; _db = db; _gateway = gateway; _settings = settings; _options = options.Value; _cache = cache; }

    public async Task<SmsGatewayStatusDto> GetStatusAsync(CancellationToken ct)
    {
        var (rate, threshold, minTopUp, validityDays, validityTiers) = await ReadSettingsAsync(ct);
        var (nonMasking, masking, fee, maskingInUse) = await ReadCostSettingsAsync(ct);
        var balance = await _gateway.GetProviderBalanceAsync(ct);

        var now = DateTimeOffset.UtcNow;
        var economics = await EconomicsAsync(rate, balance, now, PlatformClock.MonthStart(now).ToUniversalTime(), ct);

        return new SmsGatewayStatusDto(
            now, _options.Enabled, _options.Provider, _options.DefaultSenderId, _options.DefaultCountryCode,
            balance, rate, threshold, minTopUp, validityDays, validityTiers,
            nonMasking, masking, fee, maskingInUse, economics);
    }

    private async Task<SmsEconomicsDto> EconomicsAsync(decimal sellRate, decimal? providerBalance, DateTimeOffset now, DateTimeOffset monthStart, CancellationToken ct)
    {
        var (nonMasking, masking, fee, maskingInUse) = await ReadCostSettingsAsync(ct);
        // Landed cost per credit is the non-masking cost, plus the masking cost only when masking
        // is in use, marked up by the gateway fee percent and rounded to 2 places. For example,
        // 0.30 non-masking plus 0.20 masking at a 5 percent fee gives 0.50 * 1.05 = 0.525, which
        // rounds to 0.53.
        var landed = Math.Round((nonMasking + (maskingInUse ? masking : 0m)) * (1m + fee / 100m), 2, MidpointRounding.AwayFromZero);

        SmsPnlDto Pnl(decimal rev, int customer, int platform)
        {
            // Each side's cost is rounded on its own before the subtraction, so profit is revenue
            // minus two already-rounded amounts.
            var customerCost = Math.Round(customer * landed, 2, MidpointRounding.AwayFromZero);
            var platformCost = Math.Round(platform * landed, 2, MidpointRounding.AwayFromZero);
            return new SmsPnlDto(rev, customer, customerCost, platform, platformCost, rev - customerCost - platformCost);
        }

        // Only rows with a positive credit count that did not fail count as sent. Every query
        // below builds on this one, so all totals leave out failed and zero-credit rows.
        var sent = _db.Notifications.Where(n => n.Credits != null && n.Credits > 0 && n.Status != NotificationStatus.Failed);
        var monthMsgs = sent.Where(n => n.CreatedAtUtc >= monthStart);
        // A true SmsBillable flag marks customer-paid messages and false marks platform-paid ones.
        // Rows where the flag is null fall into neither bucket.
        var monthCust = monthMsgs.Where(n => n.SmsBillable == true);
        var monthPlat = monthMsgs.Where(n => n.SmsBillable == false);

        var since30 = now.AddDays(-30);
        var recent = sent.Where(n => n.CreatedAtUtc >= since30);
        var since180 = now.AddDays(-180);
        var since180Q = sent.Where(n => n.CreatedAtUtc >= since180);

        int customer = await monthCust.SumAsync(n => n.Credits ?? 0, ct);
        int platform = await monthPlat.SumAsync(n => n.Credits ?? 0, ct);
        int customer180 = await since180Q.Where(n => n.SmsBillable == true).SumAsync(n => n.Credits ?? 0, ct);
        int platform180 = await since180Q.Where(n => n.SmsBillable == false).SumAsync(n => n.Credits ?? 0, ct);
        int credits30 = await recent.SumAsync(n => n.Credits ?? 0, ct);

        decimal? balanceDays = null;
        // The daily burn is the average of the last 30 days at landed cost. For example, 3000
        // credits at 0.53 is 1590 / 30 = 53 per day, so a balance of 530 lasts 10.0 days.
        var dailyCost = credits30 * landed / 30m;
        // Days of cover stays null when the balance is unknown or not positive, or when nothing
        // was spent, which avoids dividing by zero.
        if (providerBalance is > 0m && dailyCost > 0m)
            balanceDays = Math.Round(providerBalance.Value / dailyCost, 1, MidpointRounding.AwayFromZero);

        int owedSms = await _db.Wallets.SumAsync(w => w.Balance, ct);
        // This is the number of whole credits the provider balance can pay for at landed cost. It
        // is zero when either value is missing or not positive.
        int coversSms = providerBalance is > 0m && landed > 0m ? (int)Math.Floor(providerBalance.Value / landed) : 0;
        // The shortfall is the credit held in wallets that the provider balance cannot cover, and
        // it never goes below zero.
        int shortfallSms = Math.Max(0, owedSms - coversSms);

        return new SmsEconomicsDto(
            nonMasking, masking, fee, landed, maskingInUse,
            Pnl(customer * sellRate, customer, platform),
            Pnl(customer180 * sellRate, customer180, platform180),
            owedSms,
            coversSms,
            shortfallSms,
            shortfallSms > 0,
            balanceDays,
            await DailySeriesAsync(now, ct),
            await TopBusinessesAsync(since30, ct));
    }

    private async Task<(decimal NonMasking, decimal Masking, decimal Fee, bool MaskingInUse)> ReadCostSettingsAsync(CancellationToken ct)
    {
        var rows = await _db.PlatformSettings.Where(s =>
            s.Key == "sms.cost.non_masking"
            || s.Key == "sms.cost.masking"
            || s.Key == "sms.cost.gateway_fee_percent"
            || s.Key == "sms.cost.masking_in_use").AsNoTracking().ToListAsync(ct);
        // ToDictionary throws if the same key appears in more than one row.
        var map = rows.ToDictionary(r => r.Key, r => r.Value);
        decimal Get(string key, decimal fallback)
        { return map.TryGetValue(key, out var raw) && decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : fallback; }
        return (
            nonMasking: Get("sms.cost.non_masking", _options.CostNonMasking),
            masking: Get("sms.cost.masking", _options.CostMasking),
            fee: Get("sms.cost.gateway_fee_percent", _options.GatewayFeePercent),
            maskingInUse: map.TryGetValue("sms.cost.masking_in_use", out var mi) && string.Equals(mi, "true", StringComparison.OrdinalIgnoreCase));
    }

    private async Task<IReadOnlyList<SmsDailyPointDto>> DailySeriesAsync(DateTimeOffset now, CancellationToken ct)
    {
        var from = now.AddDays(-30);
        // This series covers platform-paid messages only and already leaves out failed rows, so
        // the failed count in each point is always zero here.
        var rows = await _db.Notifications.Where(n => n.SmsBillable == false && n.Credits != null && n.Credits > 0 && n.Status != NotificationStatus.Failed && n.CreatedAtUtc >= from).AsNoTracking()
            .Select(n => new { n.CreatedAtUtc, Credits = n.Credits ?? 0, n.Status }).ToListAsync(ct);
        // Days are bucketed by PlatformClock.DayOf, and the series always has 30 points starting
        // from the day of "from". Days with no traffic get zero points, so the chart has no gaps.
        var firstDay = PlatformClock.DayOf(from);
        var byDay = rows.GroupBy(r => PlatformClock.DayOf(r.CreatedAtUtc)).ToDictionary(g => g.Key, g => new SmsDailyPointDto(g.Key, g.Count(), g.Sum(x => x.Credits), g.Count(x => x.Status == NotificationStatus.Failed)));
        return Enumerable.Range(0, 30).Select(i => firstDay.AddDays(i)).Select(day => byDay.GetValueOrDefault(day, new SmsDailyPointDto(day, 0, 0, 0))).ToList();
    }

    private async Task<IReadOnlyList<SmsAccountUsageDto>> TopBusinessesAsync(DateTimeOffset from, CancellationToken ct)
    {
        var grouped = await _db.Notifications
            .Where(n => n.SmsBillable == true && n.Status != NotificationStatus.Failed && n.CreatedAtUtc >= from)
            .GroupBy(n => n.BusinessId)
            .Select(g => new { BusinessId = g.Key, Messages = g.Count(), Credits = g.Sum(x => x.Credits ?? 0), Failed = g.Count(x => x.Status == NotificationStatus.Failed) })
            .OrderByDescending(r => r.Credits).Take(8).ToListAsync(ct);

        var ids = grouped.Select(r => r.BusinessId).ToList();
        var nameMap = await _db.Businesses.Where(b => ids.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        return grouped.Select(r => new SmsAccountUsageDto(r.BusinessId, nameMap.GetValueOrDefault(r.BusinessId) ?? "(deleted business)", r.Messages, r.Credits, r.Failed)).ToList();
    }

    public Task<SmsAdminSummaryDto> GetSummaryAsync(CancellationToken ct)
        => _cache.GetOrSetAsync(SummaryCacheKey, TimeSpan.FromMinutes(5), async c =>
        {
            var (sellRate, threshold, minTopUp, validityDays, validityTiers) = await ReadSettingsAsync(c);
            var balance = await _gateway.GetProviderBalanceAsync(c);
            var now = DateTimeOffset.UtcNow;
            var economics = await EconomicsAsync(sellRate, balance, now, PlatformClock.MonthStart(now).ToUniversalTime(), c);
            var pending = await _db.SmsTopUpOrders.AsNoTracking().CountAsync(o => o.Status == SmsTopUpStatus.Pending, c);
            // The currency is fixed as BDT in this summary.
            return new SmsAdminSummaryDto(balance, economics.OwedSms, economics.BalanceCoversSms, economics.ShortfallSms, economics.RechargeNeeded, economics.BalanceDays, pending, economics.Month, "BDT");
        }, ct);

    public async Task<IReadOnlyList<SmsAccountMatchDto>> SearchAccountsAsync(string? query, CancellationToken ct)
    {
        // Queries that are blank or shorter than 2 characters return no results, so a search never
        // scans everything.
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2) return [];
        var q = query.Trim().ToLowerInvariant();
        var owners = new List<Guid>();
        // This keeps candidates unique and in first-seen order, and skips empty Guids.
        void Add(Guid id) { if (id != Guid.Empty && !owners.Contains(id)) owners.Add(id); }
        // A query that parses as a Guid is also treated as a direct owner id.
        if (Guid.TryParse(query.Trim(), out var id)) Add(id);
        var hits = await _users.SearchUsersAsync(q, 20, ct);
        foreach (var h in hits) Add(h.Id);
        var patt = $"%{q}%";
        var prof = await _db.AccountProfiles.AsNoTracking().Where(p => EF.Functions.Like(p.Name.ToLower(), patt) || EF.Functions.Like(p.Phone == null ? "" : p.Phone.ToLower(), patt)).Select(p => p.UserId).Take(20).ToListAsync(ct);
        foreach (var userId in prof) Add(userId);
        // IgnoreQueryFilters skips the global filters, and the explicit IsDeleted check then
        // leaves out deleted businesses.
        var shops = await _db.Businesses.IgnoreQueryFilters().Where(b => !b.IsDeleted && (EF.Functions.Like(b.Name.ToLower(), patt) || (b.TrackingPhone != null && EF.Functions.Like(b.TrackingPhone.ToLower(), patt))))
            .Select(b => new { b.OwnerUserId, b.Name }).Take(20).ToListAsync(ct);
        foreach (var ownerId in shops.Select(b => b.OwnerUserId)) Add(ownerId);
        if (owners.Count == 0) return [];
        var ownedAny = await _db.Businesses.IgnoreQueryFilters().Where(b => !b.IsDeleted && owners.Contains(b.OwnerUserId)).Select(b => b.OwnerUserId).ToListAsync(ct);
        var names = await _users.GetDisplayNamesAsync(owners, ct);
        var emails = await _users.GetEmailsAsync(owners, ct);
        var profs = await _db.AccountProfiles.AsNoTracking().Where(p => owners.Contains(p.UserId)).ToDictionaryAsync(p => p.UserId, p => p.Phone, ct);
        var shopNames = shops.GroupBy(s => s.OwnerUserId).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name)));
        var balances = await _db.Wallets.AsNoTracking().Where(w => owners.Contains(w.OwnerUserId)).Select(w => new { w.OwnerUserId, w.Balance }).ToDictionaryAsync(k => k.OwnerUserId, k => k.Balance, ct);
        // Only users who own at least one business that is not deleted are returned. This filter
        // runs after the lookups, so those lookups include ids that get dropped here.
        owners.RemoveAll(o => !ownedAny.Contains(o));
        return owners.Select(o => new SmsAccountMatchDto(o, names.GetValueOrDefault(o), emails.GetValueOrDefault(o), profs.GetValueOrDefault(o), shopNames.GetValueOrDefault(o), balances.GetValueOrDefault(o))).ToList();
    }

    public async Task<SmsGatewayStatusDto> UpdateSettingsAsync(SmsSettingsInput input, CancellationToken ct)
    {
        // Every value is clamped into a fixed range before it is saved. For example, a validity of
        // 3 days is saved as 7.
        var rate = Math.Clamp(input.DefaultRate, 0.01m, 100m);
        var threshold = Math.Clamp(input.LowBalanceThreshold, 0, 100000);
        var minTopUp = Math.Clamp(input.MinTopUpCredits, 1, 100000);
        var validityDays = Math.Clamp(input.PurchaseValidityDays, 7, 730);
        await _settings.SetAsync("sms.rate.default", rate.ToString(CultureInfo.InvariantCulture), ct);
        // These integers are written with the current culture, while the decimals use the
        // invariant culture. ReadSettingsAsync parses the integers back with the current culture
        // as well.
        await _settings.SetAsync("sms.low_balance_threshold", threshold.ToString(), ct);
        await _settings.SetAsync("sms.topup.min_credits", minTopUp.ToString(), ct);
        await _settings.SetAsync("sms.purchase.validity_days", validityDays.ToString(), ct);
        var inv = CultureInfo.InvariantCulture;
        if (input.CostNonMasking is { } nm) await _settings.SetAsync("sms.cost.non_masking", Math.Clamp(nm, 0.01m, 100m).ToString(inv), ct);
        if (input.CostMasking is { } ms) await _settings.SetAsync("sms.cost.masking", Math.Clamp(ms, 0.01m, 100m).ToString(inv), ct);
        if (input.GatewayFeePercent is { } gf) await _settings.SetAsync("sms.cost.gateway_fee_percent", Math.Clamp(gf, 0m, 20).ToString(inv), ct);
        if (input.MaskingInUse is { } mi) await _settings.SetAsync("sms.cost.masking_in_use", mi ? "true" : "false", ct);
        // The validity tiers are parsed and formatted again, so that only the normalised form is
        // stored.
        if (input.PurchaseValidityTiers != null) await _settings.SetAsync("sms.purchase.validity_tiers", SmsValidity.Format(SmsValidity.Parse(input.PurchaseValidityTiers)), ct);
        // Both caches are cleared before the status is rebuilt, so the values returned reflect the
        // new settings.
        await _cache.RemoveAsync("sms:settings", ct);
        await _cache.RemoveAsync(SummaryCacheKey, ct);
        return await GetStatusAsync(ct);
    }

    public async Task<SmsTestSendResultDto> SendTestAsync(SmsTestSendInput input, CancellationToken ct)
    {
        var body = string.IsNullOrWhiteSpace(input.Body) ? "Test message from your business platform. If you can read this, SMS is working." : input.Body;
        var info = SmsSegments.Measure(body);
        var to = Msisdn.Normalize(input.To, _options.DefaultCountryCode);
        // Only numbers that normalise with the default country code and pass the mobile number
        // check are sent. Anything else returns a failure without contacting the gateway.
        if (to is null || !Msisdn.IsValidBdMobile(to))
            return new SmsTestSendResultDto(false, input.To, info.Encoding.ToString(), info.Units, info.Segments, null, "Enter a valid mobile number, e.g. 01712345678.");
        // Sends made inside this scope are logged as admin test messages.
        using var account = SmsLogScope.Begin(SmsLogSource.AdminTest);
        var result = await _gateway.SendAsync(new SmsMessage(to, body), ct);
        return new SmsTestSendResultDto(result.Success, to, info.Encoding.ToString(), info.Units, info.Segments, result.MessageId, result.Error, result.ErrorCode);
    }

    private async Task<(decimal Rate, int Threshold, int MinTopUp, int ValidityDays, string ValidityTiers)> ReadSettingsAsync(CancellationToken ct)
    {
        // All settings under "sms." are loaded at once. A duplicate key would make the
        // ToDictionary call below throw.
        var rows = await _db.PlatformSettings.Where(s => s.Key.StartsWith("sms.")).AsNoTracking().ToListAsync(ct);
        var map = rows.ToDictionary(r => r.Key, r => r.Value);
        var rate = map.TryGetValue("sms.rate.default", out var rawRate) && decimal.TryParse(rawRate, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0.01m, 100m) : _options.CostCredit;
        var threshold = map.TryGetValue("sms.low_balance_threshold", out var rawThr) && int.TryParse(rawThr, out var thr) ? thr : 200;
        var minTopUp = map.TryGetValue("sms.topup.min_credits", out var raw) && int.TryParse(raw, out var mt) ? mt : 100;
        var validityDays = map.TryGetValue("sms.purchase.validity_days", out var rawValidity) && int.TryParse(rawValidity, out var vd) ? vd : 365;
        return (rate, threshold, minTopUp, validityDays, SmsValidity.Format(SmsValidity.Parse(map.GetValueOrDefault("sms.purchase.validity_tiers"))));
    }
}
