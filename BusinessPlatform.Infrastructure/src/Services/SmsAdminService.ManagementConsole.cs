/*
 * Runs the SMS management console: the single gateway row, the single OTP policy row, SMS pattern
 * rows, the sell-rate and reference history tables, plus read-only delivery logs, usage economics
 * and broadcast cost rows. Each public method reads what it needs from PlatformDbContext,
 * validates input and returns a Result holding either a payload or a failure message. Gateway
 * writes save the provider row and hand it to the factory's Reconfigure. Balance reads go through
 * the provider from Get(NotificationChannel.Sms). Several methods call SingleAsync on SmsProviders
 * or OtpPolicies, so they rely on exactly one row existing in each table.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The SMS management console — the provider gateway, SMS/OTP settings,
/// test send, and delivery log.
/// </summary>
public sealed partial class SmsAdminService : ISmsAdminService
{
    /// <summary>
    /// Length of the economics daily series, ending today in the platform offset; GetDailyRawAsync
    /// returns exactly this many points.
    /// </summary>
    private const int DailySeries = 14;

    /// <summary>
    /// Shared by every method; each write path ends with SaveChangesAsync on this context, which
    /// persists whatever tracked entities were changed earlier in that call.
    /// </summary>
    private readonly PlatformDbContext _db;
    /// <summary>
    /// Gateway writes call Reconfigure on it, and balance probes take the provider from
    /// Get(NotificationChannel.Sms), whose Provider may be null and is checked before use.
    /// </summary>
    private readonly ISmsProviderFactory _factory;
    private readonly ILogger<SmsAdminService> _log;

    public SmsAdminService(
        PlatformDbContext db, ISmsProviderFactory factory, ILogger<SmsAdminService> log)
    {
        _db = db;
        _factory = factory;
        _log = log;
    }

    // ---------------------------------------------------------------- Gateway

    public async Task<Result<SmsProviderSettingsResponse>> GetGatewayAsync(CancellationToken ct)
    {
        // SingleAsync throws if the provider table has zero rows or more than one, so this read
        // needs exactly one seeded gateway row.
        var provider = await _db.SmsProviders.SingleAsync(ct);
        return Result.Ok(ToResponse(provider));
    }

    /// <summary>
    /// The settings are saved before the balance probe, so a failing probe never undoes the save;
    /// the probe's failure comes back in ProbeError on an Ok result.
    /// </summary>
    public async Task<Result<SmsProviderSettingsResponse>> UpdateGatewayAsync(
        UpdateSmsProviderRequest request, CancellationToken ct)
    {
        // A null or blank name falls back to a fixed default; a name longer than 60 characters
        // after trimming is rejected before any database read.
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0) name = "asanak";
        if (name.Length > 60)
            return Result.Fail<SmsProviderSettingsResponse>("نام سرویس پیامک کوتاه‌تر است.");

        // A token equal to SmsProvider.MaskedToken counts as unchanged. The probe runs when the
        // token differs from the mask or the trimmed sender differs from a fixed literal.
        var credentialsChanged =
            !string.Equals(request.Token, SmsProvider.MaskedToken, StringComparison.Ordinal) ||
            !string.Equals((request.Sender ?? "").Trim(), "10008", StringComparison.Ordinal);

        var provider = await _db.SmsProviders.SingleAsync(ct);
        // The provider entity is tracked, so the SaveChangesAsync below persists the changes
        // ApplySettings makes to it.
        ApplySettings(provider, name, request.IsActive, request.Token, request.Sender);

        // Re-point the singleton gateway at the new settings.
        _factory.Reconfigure(provider);
        await _db.SaveChangesAsync(ct);

        // Probe the new gateway's balance.
        string? probeError = null;
        SmsAccountBalance? balance = null;
        // With no credential change the probe is skipped, and Balance and ProbeError stay null in
        // the response.
        if (credentialsChanged)
        {
            try
            {
                var channel = _factory.Get(NotificationChannel.Sms);
                // A channel with no Provider yields a configuration message in ProbeError instead
                // of an exception.
                if (channel.Provider != null)
                    balance = await channel.Provider.GetAccountBalanceAsync(ct);
                else
                    probeError = "درگاه پیامک پیکربندی نشده است.";
            }
            catch (Exception e)
            {
                // Any probe exception is caught, surfaced as its message and logged as a warning,
                // so the caller still receives the saved settings.
                probeError = e.Message;
                _log.LogWarning(e, "SMS provider balance probe failed.");
            }
        }

        // ToResponse exposes only HasToken, never the token text, and leaves the probe fields
        // unset; they are filled in after it.
        var response = ToResponse(provider);
        response.Balance = balance;
        response.ProbeError = probeError;
        return Result.Ok(response);
    }

    // -------------------------------------------------------------- Settings

    public async Task<Result<SmsSettingsResponse>> GetSettingsAsync(CancellationToken ct)
    {
        // Builds the settings page from both singleton rows, a live balance and the pattern
        // purpose catalogue.
        var provider = await _db.SmsProviders.SingleAsync(ct);
        var otp = await _db.OtpPolicies.SingleAsync(ct);
        // The stored Channels string carries both the channel list and the SMS pattern id; the Sms
        // member of the parsed value supplies SmsPattern below.
        var otpChannels = ParseChannels(otp.Channels);
        // GetAccountBalanceAsync catches its own exceptions and returns a failed Result, so an
        // unreachable gateway does not stop the settings page from loading.
        var balance = await GetAccountBalanceAsync(ct);
        return Result.Ok(new SmsSettingsResponse
        {
            Provider = ToResponse(provider),
            Otp = new SmsOtpPolicyDto
            {
                Length = OtpPolicy.ClampLength(otp.Length),
                TtlSeconds = OtpPolicy.ClampTtlSeconds(otp.TtlSeconds),
                Attempts = OtpPolicy.ClampAttempts(otp.Attempts),
                ResendCooldownSeconds = OtpPolicy.ClampCooldown(otp.ResendCooldownSeconds),
                Channels = OtpPolicy.NormalizeChannels(otp.Channels),
                SmsPattern = otpChannels.Sms,
                SmsPatternVariable = otp.SmsPatternVariable,
            },
            Balance = balance.Balance,
            PatternPurposes = SmsCampaignService.PurposeCatalog(),
        });
    }

    /// <summary>
    /// Same name validation, save and Reconfigure as UpdateGatewayAsync, but with no credential
    /// check and no balance probe, so Balance and ProbeError are never set.
    /// </summary>
    public async Task<Result<SmsProviderSettingsResponse>> UpdateSmsGatewayOnlyAsync(
        UpdateSmsProviderRequest request, CancellationToken ct)
    {
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0) name = "asanak";
        if (name.Length > 60)
            return Result.Fail<SmsProviderSettingsResponse>("نام سرویس پیامک کوتاه‌تر است.");

        var provider = await _db.SmsProviders.SingleAsync(ct);
        ApplySettings(provider, name, request.IsActive, request.Token, request.Sender);
        _factory.Reconfigure(provider);
        await _db.SaveChangesAsync(ct);
        return Result.Ok(ToResponse(provider));
    }

    /// <summary>
    /// Validates the request, clamps and normalizes each value into the single policy row, saves
    /// it, then returns the values as stored.
    /// </summary>
    public async Task<Result<SmsOtpPolicyDto>> UpdateOtpPolicyAsync(
        SmsOtpPolicyDto request, CancellationToken ct)
    {
        // Zero or negative TTL and attempt values skip the range check and are left to the clamp
        // helpers; for example TtlSeconds 20 fails here while 0 passes through to ClampTtlSeconds.
        // The cooldown has no such exemption: anything below 0 or above 600 fails.
        if (request.TtlSeconds is > 0 and (< 30 or > 900))
            return Result.Fail<SmsOtpPolicyDto>("مدت اعتبار کد باید بین ۳۰ تا ۹۰۰ ثانیه باشد.");
        if (request.ResendCooldownSeconds is < 0 or > 600)
            return Result.Fail<SmsOtpPolicyDto>("فاصلهٔ ارسال مجدد باید بین ۰ تا ۶۰۰ ثانیه باشد.");
        if (request.Attempts is > 0 and (< 1 or > 10))
            return Result.Fail<SmsOtpPolicyDto>("تعداد تلاش باید بین ۱ تا ۱۰ باشد.");
        // A null SmsPattern passes; when present it must be at least 100000.
        if (request.SmsPattern.HasValue
            && (request.SmsPattern.Value < 100000 || request.SmsPattern.Value > int.MaxValue))
            return Result.Fail<SmsOtpPolicyDto>("شناسهٔ الگوی پیامک نامعتبر است.");

        // The normalized channels are serialized together with the pattern id into one Channels
        // column, so the pattern id is stored inside the channel data.
        var channels = OtpPolicy.NormalizeChannels(request.Channels);

        var otp = await _db.OtpPolicies.SingleAsync(ct);
        otp.Length = OtpPolicy.ClampLength(request.Length);
        otp.TtlSeconds = OtpPolicy.ClampTtlSeconds(request.TtlSeconds);
        otp.Attempts = OtpPolicy.ClampAttempts(request.Attempts);
        otp.ResendCooldownSeconds = OtpPolicy.ClampCooldown(request.ResendCooldownSeconds);
        otp.Channels = SerializeChannels(channels, request.SmsPattern);
        otp.SmsPatternVariable = NormalizePatternVariable(request.SmsPatternVariable);

        await _db.SaveChangesAsync(ct);
        // The response is rebuilt from the saved entity and reparsed from Channels, so the caller
        // sees the clamped and normalized values rather than the raw request.
        return Result.Ok(new SmsOtpPolicyDto
        {
            Length = otp.Length,
            TtlSeconds = otp.TtlSeconds,
            Attempts = otp.Attempts,
            ResendCooldownSeconds = otp.ResendCooldownSeconds,
            Channels = OtpPolicy.NormalizeChannels(otp.Channels),
            SmsPattern = ParseChannels(otp.Channels).Sms,
            SmsPatternVariable = otp.SmsPatternVariable,
        });
    }

    // -------------------------------------------------------------- Patterns

    public async Task<Result<IReadOnlyList<SmsPatternDto>>> ListPatternsAsync(CancellationToken ct)
    {
        // All pattern rows are loaded without paging and ordered descending by Id.
        var rows = await _db.SmsPatterns.OrderByDescending(p => p.Id).ToListAsync(ct);
        return Result.Ok((IReadOnlyList<SmsPatternDto>)rows.Select(ToPatternDto).ToList());
    }

    /// <summary>
    /// A valid request has a trimmed name of 1 to 180 characters and a positive PatternId; the new
    /// row records the acting user as its creator.
    /// </summary>
    public async Task<Result<SmsPatternDto>> CreatePatternAsync(
        UpsertSmsPatternRequest request, Guid actorUserId, CancellationToken ct)
    {
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0)
            return Result.Fail<SmsPatternDto>("نام الگو را وارد کنید.");
        if (name.Length > 180)
            return Result.Fail<SmsPatternDto>("نام الگو کوتاه‌تر است.");
        if (request.PatternId <= 0)
            return Result.Fail<SmsPatternDto>("شناسهٔ الگو را وارد کنید.");
        if (request.PatternId > int.MaxValue)
            return Result.Fail<SmsPatternDto>("شناسهٔ الگو معتبر نیست.");

        var pattern = new SmsPattern
        {
            Name = name,
            PatternId = request.PatternId,
            IsActive = request.IsActive,
            CreatedByUserId = actorUserId,
        };
        _db.SmsPatterns.Add(pattern);
        await _db.SaveChangesAsync(ct);
        return Result.Ok(ToPatternDto(pattern));
    }

    /// <summary>
    /// The request is validated before the row is looked up, so an invalid request reports a
    /// validation message even when the id does not exist.
    /// </summary>
    public async Task<Result<SmsPatternDto>> UpdatePatternAsync(
        Guid id, UpsertSmsPatternRequest request, CancellationToken ct)
    {
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0)
            return Result.Fail<SmsPatternDto>("نام الگو را وارد کنید.");
        if (name.Length > 180)
            return Result.Fail<SmsPatternDto>("نام الگو کوتاه‌تر است.");
        if (request.PatternId <= 0)
            return Result.Fail<SmsPatternDto>("شناسهٔ الگو را وارد کنید.");
        if (request.PatternId > int.MaxValue)
            return Result.Fail<SmsPatternDto>("شناسهٔ الگو معتبر نیست.");

        var pattern = await _db.SmsPatterns.SingleOrDefaultAsync(p => p.Id == id, ct);
        if (pattern is null)
            return Result.Fail<SmsPatternDto>("الگو یافت نشد.");
        pattern.Name = name;
        pattern.PatternId = request.PatternId;
        pattern.IsActive = request.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Ok(ToPatternDto(pattern));
    }

    /// <summary>
    /// A missing id is not an error: it returns Ok(false), so repeated deletes succeed, and
    /// Ok(true) only when a row was removed.
    /// </summary>
    public async Task<Result<bool>> DeletePatternAsync(Guid id, CancellationToken ct)
    {
        var pattern = await _db.SmsPatterns.SingleOrDefaultAsync(p => p.Id == id, ct);
        if (pattern is null)
            return Result.Ok(false);
        _db.SmsPatterns.Remove(pattern);
        await _db.SaveChangesAsync(ct);
        return Result.Ok(true);
    }

    // --------------------------------------------------------- Test send

    public async Task<Result<SmsSendResultDto>> SendTestAsync(
        SendSmsTestRequest request, Guid actorUserId, CancellationToken ct)
    {
        // The test message comes from the notification template keyed NotifSmsTest; without that
        // row the call fails before the gateway is even checked.
        var msg = await _db.NotificationMessages
            .FirstOrDefaultAsync(m => m.Key == NotificationBroadcaster.NotifSmsTest, ct);
        if (msg is null)
            return Result.Fail<SmsSendResultDto>("پیام آزمایشی پیامک پیدا نشد.");

        var provider = await _db.SmsProviders.SingleAsync(ct);
        // An inactive gateway is refused here, before any send attempt and before any log row is
        // written.
        if (!provider.IsActive)
            return Result.Fail<SmsSendResultDto>("درگاه پیامک فعال نیست — ابتدا آن را فعال کنید.");

        var message = new NotificationMessageRecord(
            msg.Title, msg.Message, msg.Link, msg.LinkCaption, msg.Icon, msg.Color, msg.Payload);
        // SendToPhoneAsync reports the channel it used; any channel other than Sms is a failure,
        // and no log row is written for it.
        var send = await NotificationBroadcaster.SendToPhoneAsync(
            _db, _factory, NotificationBroadcaster.NotifSmsTest, message, request.Phone, null, ct);
        if (send.Channel != NotificationChannel.Sms)
            return Result.Fail<SmsSendResultDto>("پیام آزمایشی به تلفن همراه ارسال نشد.");

        // A row is logged for both outcomes of an SMS attempt. Any status other than Sent is
        // recorded as Failed, SentAtUtc is set only for Sent, and Credits takes the reported
        // segment count.
        _db.NotificationLogs.Add(new NotificationLog
        {
            Phone = request.Phone,
            SchoolId = null,
            Channel = NotificationChannel.Sms,
            Key = NotificationBroadcaster.NotifSmsTest,
            Category = MessageCategory.Notification,
            Status = send.Status == NotificationStatus.Sent
                ? NotificationStatus.Sent
                : NotificationStatus.Failed,
            Error = send.Error,
            Credits = send.Segments,
            ProviderReference = send.MessageId,
            CreatedByUserId = actorUserId,
            SentAtUtc = send.Status == NotificationStatus.Sent ? DateTimeOffset.UtcNow : null,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        });
        await _db.SaveChangesAsync(ct);

        // The log row is saved before the outcome is chosen, so a failed send still leaves a
        // Failed entry that GetLogsAsync will list.
        return send.Status == NotificationStatus.Sent
            ? Result.Ok(new SmsSendResultDto { Phone = request.Phone, Status = "sent" })
            : Result.Fail<SmsSendResultDto>(send.Error ?? "ارسال پیامک ناموفق بود.");
    }

    // ----------------------------------------------------------------- Logs

    public async Task<Result<SmsDeliveryLogPage>> GetLogsAsync(
        int skip, int take, string? status, string? phone, CancellationToken ct)
    {
        // A take of zero or less becomes 30, then the value is clamped to 1..100; for example take
        // 500 gives 100 and take -5 gives 30. A negative skip becomes 0.
        take = Math.Clamp(take <= 0 ? 30 : take, 1, 100);
        skip = Math.Max(skip, 0);

        var baseQuery = _db.NotificationLogs.AsNoTracking()
            .Where(l => l.Channel == NotificationChannel.Sms);
        // The status filter parses case-insensitively; an unparseable status applies no filter, so
        // every status is returned instead of an empty page.
        if (!string.IsNullOrWhiteSpace(status)
            && Enum.TryParse<NotificationStatus>(status, true, out var st))
            baseQuery = baseQuery.Where(l => l.Status == st);
        if (!string.IsNullOrWhiteSpace(phone))
        {
            // The normalized phone is matched as a substring, so a partial number matches every
            // log that contains it.
            var p = NormalizePhone(phone);
            baseQuery = baseQuery.Where(l => l.Phone.Contains(p));
        }

        // Status is projected as the enum name string, which the reconciliation below compares
        // against "Sent".
        var logs = await baseQuery
            .OrderByDescending(l => l.CreatedAtUtc)
            .Skip(skip).Take(take)
            .Select(l => new SmsDeliveryLogDto
            {
                Id = l.Id,
                CreatedAtUtc = l.CreatedAtUtc,
                Phone = l.Phone,
                Key = l.Key,
                Status = l.Status.ToString(),
                Error = l.Error,
                Segments = l.Credits,
                ProviderReference = l.ProviderReference,
            })
            .ToListAsync(ct);

        // Reconcile SENT rows whose fate is known — the nightly poll, made live.
        var sentIds = logs
            .Where(l => l.Status == "Sent" && !string.IsNullOrWhiteSpace(l.ProviderReference))
            .Select(l => l.Id).ToList();
        // A second read, bypassing query filters, fetches only Sent rows that have a provider
        // reference; any whose stored status is no longer Sent replace that DTO's status and
        // error, and the rest keep their first-read values.
        if (sentIds.Count > 0)
        {
            var live = await _db.NotificationLogs.IgnoreQueryFilters()
                .Where(l => sentIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Status, l.Error })
                .ToListAsync(ct);
            foreach (var row in live.Where(r => r.Status != NotificationStatus.Sent))
            {
                var dto = logs.Find(l => l.Id == row.Id);
                if (dto is not null)
                {
                    dto.Status = row.Status.ToString();
                    dto.Error = row.Error;
                }
            }
        }

        // The page carries only the log list; no total count is computed.
        return Result.Ok(new SmsDeliveryLogPage { Logs = logs });
    }

    // ----------------------------------------------------------- Economics

    public async Task<Result<SmsEconomicsDto>> GetEconomicsAsync(CancellationToken ct)
    {
        // Month start is the first day of the current platform-offset month at midnight in that
        // offset, so month boundaries follow PlatformClock rather than UTC.
        var now = DateTimeOffset.UtcNow;
        var today = PlatformClock.DayOf(now);
        var monthStart = new DateTimeOffset(
            new DateOnly(today.Year, today.Month, 1), TimeOnly.MinValue, PlatformClock.Offset);

        var provider = await _db.SmsProviders.AsNoTracking().SingleAsync(ct);
        // The sell rate here comes from the provider row's CreditSellToman, not from the
        // SmsCreditSellUpdates history that GetRateAsync reads.
        var sellRate = provider.CreditSellToman;

        // This month's success/failure/segments.
        var (month, cost1d, cost7d) = await LoadUsageAsync(monthStart, now, ct);

        var daily = await GetDailyRawAsync(now, ct);

        // The balance call turns provider errors into a failed Result, so the economics view still
        // loads when the gateway cannot be reached.
        return Result.Ok(new SmsEconomicsDto
        {
            Balance = (await GetAccountBalanceAsync(ct)).Balance,
            SellRate = sellRate,
            Month = month,
            CreditCostRecentToman = cost1d,
            CreditCostWeeklyToman = cost7d,
            Daily = daily,
        });
    }

    // The daily series — bucketed in our offset, then padded so every day
    // of the window appears even when nothing was sent.
    private async Task<IReadOnlyList<SmsDailyPointDto>> GetDailyRawAsync(DateTimeOffset now, CancellationToken ct)
    {
        // With DailySeries 14 and today the 20th, firstDay is the 7th, so the window covers the
        // 7th through the 20th inclusive; from is midnight of firstDay in the platform offset,
        // converted to UTC for the query.
        var firstDay = PlatformClock.DayOf(now).AddDays(-(DailySeries - 1));
        var from = new DateTimeOffset(firstDay, TimeOnly.MinValue, PlatformClock.Offset).ToUniversalTime();
        // Every SMS row since from is loaded, including rows that query filters would normally
        // hide, and then grouped in memory by PlatformClock.DayOf, so day buckets follow the
        // platform offset.
        var rows = await _db.NotificationLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.Channel == NotificationChannel.Sms && l.CreatedAtUtc >= from)
            .Select(l => new { l.CreatedAtUtc, l.Credits, l.Status })
            .ToListAsync(ct);
        // Each point holds the day, its row count, summed Credits and the count of Sent rows; days
        // with no rows get zero points below, so the series is complete and in ascending order.
        var byDay = rows
            .GroupBy(r => PlatformClock.DayOf(r.CreatedAtUtc))
            .ToDictionary(g => g.Key, g => new SmsDailyPointDto(
                g.Key, g.Count(), g.Sum(x => x.Credits),
                g.Count(x => x.Status == NotificationStatus.Sent)));
        return Enumerable.Range(0, DailySeries)
            .Select(d => firstDay.AddDays(d))
            .Select(d => byDay.TryGetValue(d, out var p) ? p : new SmsDailyPointDto(d, 0, 0, 0))
            .ToList();
    }

    /// <summary>
    /// Runs the month figures and both window costs one after another on the same context, because
    /// a DbContext does not support concurrent operations.
    /// </summary>
    private async Task<(SmsMonthUsageDto Month, decimal Cost1d, decimal Cost7d)> LoadUsageAsync(DateTimeOffset monthStart, DateTimeOffset now, CancellationToken ct)
    {
        // This month's success/failure/segments.
        var month = await SmsCreditActuals.ComputeMonthAsync(
            _db, monthStart, now, ct, includeLive: false);

        // Actual credit cost per window: 1-day and 7-day.
        var cost1d = await SmsCreditActuals.WindowCostToManAsync(_db, 1, now, ct);
        var cost7d = await SmsCreditActuals.WindowCostToManAsync(_db, 7, now, ct);
        return (month, cost1d, cost7d);
    }

    // ------------------------------------------------------------ helpers

    private static SmsProviderSettingsResponse ToResponse(SmsProvider provider) =>
        new()
        {
            Name = provider.Name,
            IsActive = provider.IsActive,
            HasToken = !string.IsNullOrWhiteSpace(provider.Token),
            Sender = provider.Sender,
            WidgetKey = provider.WidgetKey,
        };

    /// <summary>
    /// Takes the update with the greatest EffectiveAsUtc not after now and ignores future-dated
    /// rows; for example rows of 100 effective yesterday and 120 effective tomorrow give 100. With
    /// no effective row it throws InvalidOperationException.
    /// </summary>
    private static decimal GetLatestSellRate(IEnumerable<BusinessPlatform.Domain.Catalog.SmsCreditSellUpdate> updates, DateTimeOffset now)
    {
        var latest = updates
            .Where(u => u.EffectiveAsUtc <= now)
            .OrderByDescending(u => u.EffectiveAsUtc)
            .FirstOrDefault();
        if (latest is null)
        {
            throw new InvalidOperationException("تنظیمات شبکه پیامک هنوز جدول تغییرات نرخ فروش را پر نکرده است.");
        }
        return latest.Sell;
    }

    /// <summary>
    /// PatternId is passed through NormalizePatternId before it reaches the caller.
    /// </summary>
    private static SmsPatternDto ToPatternDto(SmsPattern p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        PatternId = NormalizePatternId(p.PatternId),
        IsActive = p.IsActive,
    };


    // =================== Broadcast-derived foresight ===================

    public async Task<Result<IReadOnlyList<SmsBroadcastImpactRow>>> GetBroadcastImpactAsync(
        int skip, int take, CancellationToken ct)
    {
        // Paging follows the same rules as GetLogsAsync: a non-positive take becomes 30, then it
        // is clamped to 1..100.
        take = Math.Clamp(take <= 0 ? 30 : take, 1, 100);
        skip = Math.Max(skip, 0);

        var broadcasts = await _db.BroadcastMessages
            .OrderByDescending(b => b.CreatedAtUtc)
            .Skip(skip).Take(take)
            .Select(b => new
            {
                b.Id, b.Title, b.CreatedAtUtc,
                b.TotalSegments, b.SentSegments, b.DeliveredSegments,
                b.UnknownSegments, b.FailedSegments,
            })
            .ToListAsync(ct);
        // Costs are read over the whole time range with the same skip and take as the broadcast
        // page, and matched to broadcasts by BroadcastId; a broadcast with no match gets a row
        // whose cost fields stay unset.
        var resolved = await ResolveBroadcastCostsAsync(
            _db,
            DateTimeOffset.MinValue,
            DateTimeOffset.UtcNow,
            skip,
            take,
            ct);
        // A null result from ResolveBroadcastCostsAsync leaves resolvedById null, so every row
        // takes the cost-less shape below.
        var resolvedById = resolved?.Broadcasts.ToDictionary(i => i.BroadcastId);

        var rows = broadcasts.Select(b => resolvedById != null && resolvedById.TryGetValue(b.Id, out var info)
            ? new SmsBroadcastImpactRow
            {
                BroadcastId = b.Id,
                Title = b.Title,
                CreatedAtUtc = b.CreatedAtUtc,
                TotalSegments = b.TotalSegments,
                SentSegments = b.SentSegments,
                DeliveredSegments = b.DeliveredSegments,
                UnknownSegments = b.UnknownSegments,
                FailedSegments = b.FailedSegments,
                ReservedCostToman = info.ReservedToman,
                ActualCostToman = info.ActualToman,
                CostKnownAtUtc = info.KnownAtUtc,
            }
            : new SmsBroadcastImpactRow
            {
                BroadcastId = b.Id,
                Title = b.Title,
                CreatedAtUtc = b.CreatedAtUtc,
                TotalSegments = b.TotalSegments,
                SentSegments = b.SentSegments,
                DeliveredSegments = b.DeliveredSegments,
                UnknownSegments = b.UnknownSegments,
                FailedSegments = b.FailedSegments,
            }).ToList();

        return Result.Ok((IReadOnlyList<SmsBroadcastImpactRow>)rows);
    }

    /// <summary>
    /// Turns InvalidOperationException or AccountingFloatSafetyException from the cost reader into
    /// a null result; any other exception propagates to the caller.
    /// </summary>
    private static async Task<BroadcastCentType.MoneyAccounting.BroadcastCostReadResult> ResolveBroadcastCostsAsync(
        PlatformDbContext db,
        DateTimeOffset from,
        DateTimeOffset to,
        int skip,
        int take,
        CancellationToken ct)
    {
        try
        {
            return await BroadcastCentType.MoneyAccounting.BroadcastCostReading
                .ResolveAsync(db, from, to, skip, take, ct);
        }
        catch (Exception exception) when (exception is InvalidOperationException or BroadcastCardAccounting.AccountingFloatSafetyException)
        {
            return null!;
        }
    }

    public const string CostFinal = "final";
    public const string CostPartial = "partial";
    public const string CostPending = "pending";

    // =============== Credit network: rate + balance management ===============

    public async Task<Result<SmsRateResponse>> GetRateAsync(CancellationToken ct)
    {
        // The "current" rate is the row with the newest EffectiveAsUtc, while "latest"
        // is the newest effective one. PendingChange is true whenever the two differ.
        var current = await _db.SmsCreditSellUpdates.OrderByDescending(u => u.EffectiveAsUtc).FirstAsync(ct);
        // The whole history table is loaded into memory for GetLatestSellRate, which throws when
        // no row is effective yet; FirstAsync above throws on an empty table. For example, 100
        // effective yesterday and 120 effective tomorrow give current 120, latest 100 and
        // PendingChange true.
        var latest = GetLatestSellRate(await _db.SmsCreditSellUpdates.ToListAsync(ct), DateTimeOffset.UtcNow);
        return Result.Ok(new SmsRateResponse
        {
            CurrentSellToman = current.Sell,
            LatestSellToman = latest,
            PendingChange = current.Sell != latest,
        });
    }

    /// <summary>
    /// A balance is requested only when the provider is active and has both a token and a widget
    /// key. Any exception, including SingleAsync finding no provider row or several, becomes a
    /// generic failed Result, and Cached is always false.
    /// </summary>
    public async Task<Result<SmsCreditBalanceDto>> GetAccountBalanceAsync(CancellationToken ct)
    {
        try
        {
            var provider = await _db.SmsProviders.AsNoTracking().SingleAsync(ct);
            if (!provider.IsActive || string.IsNullOrWhiteSpace(provider.Token) || string.IsNullOrWhiteSpace(provider.WidgetKey))
            {
                return Result.Fail<SmsCreditBalanceDto>("درگاه پیامک پیکربندی نشده است.");
            }
            var factory = _factory.Get(NotificationChannel.Sms);
            if (factory.Provider == null)
            {
                return Result.Fail<SmsCreditBalanceDto>("درگاه پیامک پیکربندی نشده است.");
            }
            var acc = await factory.Provider.GetAccountBalanceAsync(ct);
            return Result.Ok(new SmsCreditBalanceDto
            {
                Balance = acc.Balance,
                ProviderOk = true,
                Cached = false,
                FetchedAtUtc = DateTimeOffset.UtcNow,
            });
        }
        catch (Exception)
        {
            return Result.Fail<SmsCreditBalanceDto>("دریافت موجودی حساب پیامک ناموفق بود.");
        }
    }

    /// <summary>
    /// Records a manual balance adjustment idempotently: a key seen before returns the current
    /// balance and inserts nothing.
    /// </summary>
    public async Task<Result<SmsCreditBalanceDto>> AdjustBalanceAsync(
        decimal delta, string note, string idempotencyKey, Guid actorUserId, CancellationToken ct)
    {
        try
        {
            // A zero delta or a blank note is rejected before the idempotency lookup.
            if (string.IsNullOrWhiteSpace(note) || delta == 0)
            {
                return Result.Fail<SmsCreditBalanceDto>("ورودی نامعتبر است.");
            }
            var existing = await _db.SmsCreditAdjustments
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.IdempotencyKey == idempotencyKey, ct);
            if (existing != null)
            {
                // A repeated key returns GetAccountBalanceAsync's result, which does not set
                // BalanceSource to Manual as the fresh-adjustment response below does.
                return await GetAccountBalanceAsync(ct);
            }

            _db.SmsCreditAdjustments.Add(new SmsCreditAdjustment
            {
                Delta = delta,
                Note = note.Trim(),
                IdempotencyKey = idempotencyKey,
                CreatedByUserId = actorUserId,
                DepositApplied = false,
            });
            // The adjustment is saved before the provider probe, so an exception in the probe
            // reaches the outer catch and reports failure even though the adjustment row already
            // persists.
            await _db.SaveChangesAsync(ct);

            decimal? providerCredit = null;
            // Unlike GetAccountBalanceAsync, this probe needs no widget key and tolerates a
            // missing provider row; when no probe runs, Balance is 0 and ProviderOk is false.
            var provider = await _db.SmsProviders.AsNoTracking().SingleOrDefaultAsync(ct);
            if (provider != null && provider.IsActive && !string.IsNullOrWhiteSpace(provider.Token))
            {
                var factory = _factory.Get(NotificationChannel.Sms);
                if (factory.Provider != null)
                {
                    var acc = await factory.Provider.GetAccountBalanceAsync(ct);
                    providerCredit = acc.Balance;
                }
            }

            return Result.Ok(new SmsCreditBalanceDto
            {
                Balance = providerCredit ?? 0m,
                BalanceSource = BalanceSource.Manual,
                ProviderOk = providerCredit != null,
                Cached = false,
                FetchedAtUtc = DateTimeOffset.UtcNow,
            });
        }
        catch (Exception)
        {
            return Result.Fail<SmsCreditBalanceDto>("ثبت تراز دستی ناموفق بود.");
        }
    }

    // =============== Credit network settings ===============

    public async Task<Result<SmsRateResponse>> SetRateAsync(
        decimal rate, Guid actorUserId, CancellationToken ct)
    {
        // The rate must be above 0 and at most 1,000,000,000.
        if (rate <= 0 || rate > 1_000_000_000m)
            return Result.Fail<SmsRateResponse>("نرخ فروش نا.د ریال⁄تومان معتبر نیست.");

        var now = DateTimeOffset.UtcNow;
        // The new row takes effect immediately at now, with source "admin" and the acting user
        // recorded.
        _db.SmsCreditSellUpdates.Add(new BusinessPlatform.Domain.Catalog.SmsCreditSellUpdate
        {
            Sell = rate, EffectiveAsUtc = now, Source = "admin", UpdatedBy = actorUserId,
        });
        // FirstAsync reads from the database before the new row is saved, so CurrentSellToman
        // reflects a row that already existed. When the table was empty before this call, the
        // new rate is reported.
        var current = await _db.SmsCreditSellUpdates.FirstOrDefaultAsync(ct);
        await _db.SaveChangesAsync(ct);


        // LatestSellToman is always the requested rate and PendingChange is always false in this
        // response.
        return Result.Ok(new SmsRateResponse
        {
            CurrentSellToman = current?.Sell ?? rate,
            LatestSellToman = rate,
            PendingChange = false,
        });
    }

    public async Task<Result<SmsCreditReferenceDto>> GetReferenceAsync(CancellationToken ct)
    {
        // Uses the newest reference row that is already effective; when there is none, an empty
        // DTO is returned as success.
        var inputs = await _db.SmsReferenceUpdates.AsNoTracking()
            .Where(r => r.EffectiveAsUtc <= DateTimeOffset.UtcNow)
            .OrderByDescending(r => r.EffectiveAsUtc)
            .FirstOrDefaultAsync(ct);
        if (inputs is null)
            return Result.Ok(new SmsCreditReferenceDto());

        // A missing message amount defaults to 1 and a missing monthly volume to 0, and a volume
        // of 0 suppresses the estimate below.
        var amountGold = inputs.AverageMessageAmountGold ?? 1;
        var monthly = inputs.AverageMessagesPerMonth ?? 0;
        // Price points for the SMS commodity dated on or after the analysis start are ordered
        // oldest first, so LastOrDefault gives the most recent price.
        var goldPoints = await _db.CommodityPrices.AsNoTracking()
            .Where(p => p.CommodityCode == SmsCreditActuals.CommodityCode
                && p.CapturedAtUtc.Date >= inputs.From)
            .OrderBy(p => p.CapturedAtUtc)
            .Select(p => new { p.CapturedAtUtc, p.Price })
            .ToListAsync(ct);

        var dto = new SmsCreditReferenceDto
        {
            CommodityCode = SmsCreditActuals.CommodityCode,
            LatestGoldPriceToman = goldPoints.LastOrDefault()?.Price,
            LatestGoldPriceAtUtc = goldPoints.LastOrDefault()?.CapturedAtUtc,
            AnalysisFrom = inputs.From,
            AverageMessageAmountGold = amountGold,
            AverageMessagesPerMonth = monthly,
        };

        // Each captured price counts equally in the average. For example, an average of 2,000,000
        // times 0.5 times 300 messages gives 300,000,000 toman, and 3,000,000,000 as the rials
        // figure.
        if (monthly > 0 && goldPoints.Count > 0)
        {
            var monthlyCost = goldPoints.Average(p => p.Price) * amountGold * monthly;
            dto.EstimatedMonthlyCreditCostToman = monthlyCost;
            dto.MonthlyRechargeRials = monthlyCost * 10;
        }

        return Result.Ok(dto);
    }

    public async Task<Result<SmsCreditReferenceDto>> SetReferenceAsync(
        System.DateTimeOffset from, decimal amountGold, long monthly, decimal? sellRate,
        System.Guid actorUserId, System.Threading.CancellationToken ct)
    {
        // Allowed ranges are amountGold above 0 and at most 1000, monthly 0 to 1,000,000,000, and
        // sellRate either null or above 0 and at most 1,000,000,000.
        if (amountGold <= 0 || amountGold > 1000m)
            return Result.Fail<SmsCreditReferenceDto>("محاسبه گرگرم ناد ریال⁄تومان معتبر نیست.");
        if (monthly < 0 || monthly > 1_000_000_000L)
            return Result.Fail<SmsCreditReferenceDto>("تعداد پیام ماهانه ناد ریال⁄تومان معتبر نیست.");
        if (sellRate is not (null or > 0 and <= 1_000_000_000m))
            return Result.Fail<SmsCreditReferenceDto>("نرخ فروش ناد ریال⁄تومان معتبر نیست.");

        var time = DateTimeOffset.UtcNow;
        // From is stored in UTC, CreditCostToman is left null, and the row takes effect at the
        // current time.
        _db.SmsReferenceUpdates.Add(new BusinessPlatform.Domain.Catalog.SmsCreditReferenceUpdate
        {
            From = from.ToUniversalTime(),
            AverageMessageAmountGold = amountGold,
            AverageMessagesPerMonth = monthly,
            CreditSellToman = sellRate,
            CreditCostToman = null,
            EffectiveAsUtc = time,
            Source = "admin",
            UpdatedBy = actorUserId,
        });
        await _db.SaveChangesAsync(ct);
        // The response is re-read through GetReferenceAsync, so it shows the newest effective
        // reference row, which is normally the one just saved.
        return await GetReferenceAsync(ct);
    }
}
