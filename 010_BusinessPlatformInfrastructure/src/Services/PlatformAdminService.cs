using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    private readonly AppDbContext _db;
    private readonly IEntitlementService _entitlements;
    private readonly ICacheService _cache;
    private readonly IConfiguration _config;
    private readonly INotificationSender _notifications;
    private readonly IPushSender _push;
    private readonly EmailOptions _email;
    private readonly StorageOptions _storage;
    private readonly IConversionTracker _conversions;
    private readonly ISubscriptionService _subscriptions;
    private readonly IUserDirectory _directory;

    private const int SearchMatchLimit = 200;
    public const int MaxGrantedTrialDays = 30;

    public PlatformAdminService(
        AppDbContext db,
        IEntitlementService entitlements,
        ICacheService cache,
        IConfiguration config,
        INotificationSender notifications,
        IPushSender push,
        IOptions<EmailOptions> email,
        IOptions<StorageOptions> storage,
        IConversionTracker conversions,
        ISubscriptionService subscriptions,
        IUserDirectory directory)
    {
        _directory = directory;
        _subscriptions = subscriptions;
        _conversions = conversions;
        _db = db;
        _entitlements = entitlements;
        _cache = cache;
        _config = config;
        _notifications = notifications;
        _push = push;
        _email = email.Value;
        _storage = storage.Value;
    }

    public async Task<ChannelStatsDto> GetChannelStatsAsync(CancellationToken ct)
    {
        var wa = await _notifications.GetWhatsAppStatusAsync(ct);
        var push = await _push.GetCapabilityAsync(ct);
        // Sandbox takes precedence over a configured production channel. When both senders give a
        // note, the WhatsApp note wins.
        return new ChannelStatsDto(
            Channel: wa.SandboxLive ? "sandbox" : (WhatsAppConfigured() ? "meta" : "none"),
            PushSenderLive: push.SenderLive,
            PushSubscriptions: push.TotalDevices,
            PushDevices: push.TotalDevices,
            PushUsers: push.TotalUsers,
            Note: wa.Note ?? push.Note);
    }

    public async Task<ActivationFunnelDto> GetActivationFunnelAsync(int days, CancellationToken ct)
    {
        // Out-of-range windows are clamped instead of rejected, so a request for 0 days reports 7.
        days = Math.Clamp(days, 7, 365);
        var now = DateTimeOffset.UtcNow;
        var sinceUtc = now.AddDays(-days);

        // Cohort = accounts that were registered (or first began their trial) in the window.
        var registered = await _db.Users.AsNoTracking().CountAsync(u => u.CreatedAt >= sinceUtc, ct);
        var converted = await _db.Conversions.AsNoTracking()
            .CountAsync(c => c.Type == ConversionType.EmailVerification && c.EventTimeUtc >= sinceUtc, ct);

        var cohortSubs = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.Status != SubscriptionStatus.Cancelled
                     && (s.CreatedAt >= sinceUtc || (s.TrialStartUtc != null && s.TrialStartUtc >= sinceUtc)))
            .Select(s => new { s.Id, s.Status })
            .ToListAsync(ct);

        var trials = cohortSubs.Count;
        var paid = cohortSubs.Count(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.PastDue);
        var convert = _db.SubscriptionConversions.AsNoTracking()
            .Where(c => c.FromStatus == SubscriptionStatus.Trialing);
        // Counts use the raw status and reason strings together with the FromStatus filter. This
        // count is not limited to the cohort window, so the Activated rate can go above 100%.
        var activations = await convert.CountAsync(c => c.RawFromStatus == "trialing" && c.Reason == "payment_approved", ct);

        // A zero or negative denominator gives 0 rather than dividing by zero. Results are
        // percentages with one decimal place, for example 3 of 7 gives 42.9.
        static double Rate(int part, int total) => total <= 0 ? 0 : Math.Round(part * 100.0 / total, 1);

        var steps = new[]
        {
            new FunnelStepDto("registered", "Registered", registered, 100, 0),
            new FunnelStepDto("verified", "Verified email", converted, Rate(converted, registered), 0),
            new FunnelStepDto("trial", "Started a trial", trials, Rate(trials, registered), 0),
            new FunnelStepDto("paid", "Paid", paid, Rate(paid, registered), 0),
            new FunnelStepDto("active", "Activated", activations, Rate(activations, paid), 0),
        };
        return new ActivationFunnelDto(days, sinceUtc, steps);
    }

    public async Task<PlatformTrendDto> GetTrendAsync(bool weekly, int periods, CancellationToken ct)
    {
        // Daily: 14–90 days; weekly: 8–26 weeks. Each bucket starts on a UTC boundary.
        periods = weekly ? Math.Clamp(periods, 8, 26) : Math.Clamp(periods, 14, 90);
        var now = DateTimeOffset.UtcNow;
        var topDay = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        // Steps back to the most recent Sunday (DayOfWeek is 0 for Sunday), so weekly buckets run
        // Sunday to Saturday in UTC.
        var topWeek = topDay.AddDays(-(int)topDay.DayOfWeek);
        var top = weekly ? topWeek : topDay;
        // The range holds exactly `periods` buckets ending with the current one. Example: daily
        // with 14 periods starts 13 days before today.
        var from = weekly ? top.AddDays(-7 * (periods - 1)) : top.AddDays(-(periods - 1));
        // A weekly key snaps any timestamp to its 7-day bucket counted from `from`, so bucket keys
        // built in the loop and keys built from row times agree. Example: from = Sunday 1st, a row
        // on Wednesday 10th gives (9 / 7) * 7 = 7 days, which is key W of the 8th.
        string key(DateTimeOffset d) => weekly ? "W" + from.AddDays(7 * ((d - from).Days / 7)).ToString("yyyyMMdd")
                                               : d.UtcDateTime.ToString("yyyyMMdd");

        // One pass over the lifecycle log; bucket in memory (periods are bounded).
        var rows = await _db.SubscriptionConversions.AsNoTracking()
            .Where(c => c.CreatedAt >= from)
            .Select(c => new { c.CreatedAt, c.ToStatus, c.FromStatus, c.Reason, c.RawToStatus })
            .ToListAsync(ct);

        var buckets = new Dictionary<string, TrendPointDto>();
        for (var i = 0; i < periods; i++)
        {
            var day = weekly ? from.AddDays(7 * i) : from.AddDays(i);
            buckets[key(day)] = new TrendPointDto(day, weekly ? "Week of " + day.ToString("d MMM") : day.ToString("d MMM"), 0, 0, 0, 0);
        }

        foreach (var r in rows)
        {
            // Records are immutable and used with `with`, so the updated copy has to be written
            // back under the same key.
            var p = buckets.GetValueOrDefault(key(r.CreatedAt));
            // Rows outside the prebuilt buckets are dropped, so the result always has exactly
            // `periods` points, including zero-count ones.
            if (p is null) continue;
            // A raw "paid" target counts as Paid before the status switch runs, so such a row is
            // never counted under its mapped status as well.
            p = r.RawToStatus == "paid"
                    ? p with { Paid = p.Paid + 1 }
                    : r.ToStatus switch
                    {
                        SubscriptionStatus.Cancelled => p with { Cancelled = p.Cancelled + 1 },
                        SubscriptionStatus.Trialing when r.FromStatus == SubscriptionStatus.Cancelled && r.Reason == "trial_grant"
                            => p with { TrialGranted = p.TrialGranted + 1 },
                        SubscriptionStatus.PastDue => p with { PastDue = p.PastDue + 1 },
                        _ => p,
                    };
            buckets[key(r.CreatedAt)] = p;
        }

        return new PlatformTrendDto(weekly, from, buckets.Values.OrderBy(p => p.PeriodStartUtc).ToList());
    }

    public async Task<PlatformOverviewDto> GetOverviewAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var soon = now.AddDays(7);
        // The month start is in UTC, so collected revenue rolls over at UTC midnight on the 1st.
        var monthStart = new DateTimeOffset(now.UtcDateTime.Year, now.UtcDateTime.Month, 1, 0, 0, 0, TimeSpan.Zero);

        var counts = await _db.Subscriptions.AsNoTracking()
            .GroupBy(s => s.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        int Count(SubscriptionStatus s) => counts.FirstOrDefault(c => c.Status == s)?.Count ?? 0;

        var active = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.PastDue)
            .Select(s => (decimal?)s.MrrAmount).SumAsync(ct) ?? 0m;

        var trialEndingSoon = await _db.Subscriptions.AsNoTracking()
            .CountAsync(s => s.Status == SubscriptionStatus.Trialing
                             && s.TrialEndUtc != null && s.TrialEndUtc <= soon && s.TrialEndUtc > now, ct);

        var collected = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Approved && p.ReviewedAtUtc >= monthStart)
            .Select(p => (decimal?)p.Amount).SumAsync(ct) ?? 0m;

        return new PlatformOverviewDto(
            Subscriptions: counts.Sum(c => c.Count),
            Active: Count(SubscriptionStatus.Active),
            Trialing: Count(SubscriptionStatus.Trialing),
            Grace: Count(SubscriptionStatus.Grace),
            PastDue: Count(SubscriptionStatus.PastDue),
            Expired: Count(SubscriptionStatus.Expired),
            Cancelled: Count(SubscriptionStatus.Cancelled),
            Suspended: Count(SubscriptionStatus.Suspended),
            MrrBdt: decimal.Round(active, 2),
            ArrBdt: decimal.Round(active * 12m, 2),
            TrialEndingSoon: trialEndingSoon,
            CollectedThisMonthBdt: decimal.Round(collected, 2));
    }

    // ---------------------------------------------------------------- system health

    public async Task<PlatformHealthDto> GetHealthAsync(CancellationToken ct)
    {
        var services = new List<ServiceHealthDto>();

        // Database — a round trip via the provider.
        services.Add(await ProbeAsync("database", "Database (PostgreSQL)", async () =>
            await _db.Database.CanConnectAsync(ct) ? ("healthy", "Connected") : ("down", "Cannot connect")));

        // Cache — set/get round trip (touches Redis when configured, the in-memory LRU otherwise).
        services.Add(await ProbeAsync("cache", RedisConfigured() ? "Cache (Redis)" : "Cache (in-memory)", async () =>
        {
            var token = Guid.NewGuid().ToString("N");
            // A random key per call means a cached value from an earlier probe can never be
            // returned. A value differing from the token means the cache did not return what was
            // just written.
            var value = await _cache.GetOrSetAsync("health:ping:" + token, TimeSpan.FromSeconds(5), _ => Task.FromResult(token), ct);
            return value == token ? ("healthy", RedisConfigured() ? "Redis round-trip OK" : "In-memory round-trip OK")
                                  : ("degraded", "Ping value mismatch");
        }));

        // Email, notifications, storage — configuration state (no outbound call or spend).
        services.Add(_email.IsConfigured
            ? new ServiceHealthDto("email", "Email (SMTP)", "healthy", $"{_email.Host}:{_email.Port}", 0)
            : new ServiceHealthDto("email", "Email (SMTP)", "not_configured", "SMTP host not set — using log-only sender", 0));

        var notifSender = _notifications.GetType().Name;
        // Detection goes by sender type name: any implementation whose name contains "Log" is
        // reported as not configured.
        var notifLive = !notifSender.Contains("Log", StringComparison.OrdinalIgnoreCase);
        services.Add(notifLive
            ? new ServiceHealthDto("notifications", "SMS / Notifications", "healthy", notifSender, 0)
            : new ServiceHealthDto("notifications", "SMS / Notifications", "not_configured", "No provider configured — notifications are logged only", 0));

        var storageConfigured = !string.IsNullOrWhiteSpace(_storage.AccountId)
                                && !string.IsNullOrWhiteSpace(_storage.BucketName)
                                && !string.IsNullOrWhiteSpace(_storage.AccessKeyId);
        services.Add(storageConfigured
            ? new ServiceHealthDto("storage", "Object storage (R2/S3)", "healthy", _storage.BucketName, 0)
            : new ServiceHealthDto("storage", "Object storage (R2/S3)", "not_configured", "Storage credentials not set", 0));

        // Down beats degraded, which beats healthy. The not_configured status never changes the
        // overall result.
        var overall = services.Any(s => s.Status == "down") ? "down"
                    : services.Any(s => s.Status == "degraded") ? "degraded" : "healthy";
        return new PlatformHealthDto(overall, DateTimeOffset.UtcNow, services);
    }

    /// <summary>
    /// Any exception from the probe is reported as "down" with its message, so one failing
    /// dependency cannot abort the whole health report.
    /// </summary>
    private static async Task<ServiceHealthDto> ProbeAsync(string key, string name, Func<Task<(string status, string detail)>> probe)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var (status, detail) = await probe();
            sw.Stop();
            return new ServiceHealthDto(key, name, status, detail, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ServiceHealthDto(key, name, "down", ex.Message, sw.ElapsedMilliseconds);
        }
    }

    private bool RedisConfigured() =>
        !string.IsNullOrWhiteSpace(_config.GetConnectionString("Redis")
                                   ?? Environment.GetEnvironmentVariable("BP_REDIS"));

    public async Task<IReadOnlyList<RevenuePointDto>> GetRevenueAsync(int months, CancellationToken ct)
    {
        months = Math.Clamp(months, 1, 24);
        var today = DateTimeOffset.UtcNow;
        var monthStart = new DateTimeOffset(today.UtcDateTime.Year, today.UtcDateTime.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // The current month is included, so `months` = 1 covers only this month. With 3, `from` is
        // the first of the month two months back.
        var from = monthStart.AddMonths(-(months - 1));

        var payments = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Approved && p.ReviewedAtUtc >= from)
            .Select(p => new { p.ReviewedAtUtc, p.Amount })
            .ToListAsync(ct);

        // ReviewedAtUtc is non-null here only because the query filters on `>= from`; a null never
        // matches that comparison. Months are grouped by UTC year and month, to match the buckets
        // below.
        var byMonth = payments.GroupBy(p => new { p.ReviewedAtUtc!.Value.Year, p.ReviewedAtUtc.Value.Month })
            .ToDictionary(g => (g.Key.Year, g.Key.Month), g => (Bdt: g.Sum(p => p.Amount), Count: g.Count()));

        var points = new List<RevenuePointDto>(months);
        for (var i = 0; i < months; i++)
        {
            var start = from.AddMonths(i);
            // A month with no payments gives a default tuple, which reports 0 collected and a
            // count of 0.
            var hit = byMonth.GetValueOrDefault((start.Year, start.Month));
            points.Add(new RevenuePointDto(
                PeriodStartUtc: start,
                Label: start.ToString("MMM yyyy"),
                CollectedBdt: decimal.Round(hit.Bdt, 2),
                PaymentCount: hit.Count));
        }
        return points;
    }

    // ---------------------------------------------------------------- subscriptions

    public async Task<PagedResult<AdminSubscriptionDto>> ListSubscriptionsAsync(
        AdminSubscriptionFilter filter, PageRequest page, CancellationToken ct)
    {
        var query = _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan)
            .AsQueryable();

        if (filter.Status is { } status) query = query.Where(s => s.Status == status);
        if (filter.ExpiringWithinDays is { } within)
        {
            var now = DateTimeOffset.UtcNow;
            var horizon = now.AddDays(within);
            query = query.Where(s =>
                (s.Status == SubscriptionStatus.Trialing && s.TrialEndUtc != null && s.TrialEndUtc <= horizon && s.TrialEndUtc > now) ||
                (s.Status == SubscriptionStatus.Active && s.CurrentPeriodEndUtc != null && s.CurrentPeriodEndUtc <= horizon && s.CurrentPeriodEndUtc > now));
        }

        // Free-text search matches the account holder. Resolve the matching owner ids up front
        // and filter by Id.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Owner matches are capped at SearchMatchLimit, so a broad term can leave out
            // subscriptions past the first 200 owners matched by name.
            var matchedIds = await MatchingOwnerIdsAsync(filter.Search!.Trim(), ct);
            query = query.Where(s => matchedIds.Contains(s.OwnerUserId));
        }

        // The total is counted before paging, so it reflects every filtered row, not just this
        // page.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(s => s.CreatedAt)
            .Skip((page.Page - 1) * page.PageSize).Take(page.PageSize)
            .ToListAsync(ct);

        // Resolve the human-facing detail for just this page from the identity store.
        var owners = await _directory.FindUsersAsync(items.Select(s => s.OwnerUserId).Distinct(), ct);

        var dtos = items.Select(s =>
        {
            owners.TryGetValue(s.OwnerUserId, out var u);
            return new AdminSubscriptionDto(
                s.Id, s.OwnerUserId, u?.Name, u?.PhoneE164, u?.Email,
                s.Plan.Code, s.Plan.Name, s.Plan.MaxOutlets, s.Plan.MaxUsers,
                s.BillingCycle, s.Status, s.MrrAmount, s.TrialStartUtc, s.TrialEndUtc,
                s.CurrentPeriodStartUtc, s.CurrentPeriodEndUtc, s.CancelledAtUtc,
                s.SuspendedAtUtc, s.SuspensionReason, s.TrialEverUsed,
                s.TrialGrantedDays, s.TrialGrantReason, s.TrialGrantedAtUtc);
        }).ToList();
        return new PagedResult<AdminSubscriptionDto>(dtos, page.Page, page.PageSize, total);
    }

    /// <summary>Narrows a search term to owner ids in the identity store, bounded and non-tracking.</summary>
    private async Task<List<Guid>> MatchingOwnerIdsAsync(string search, CancellationToken ct)
    {
        // A phone-shaped term matches on digits too.
        var digits = new string(search.Where(char.IsDigit).ToArray());
        // Only the last 9 digits are compared, so a number typed with or without a country or
        // trunk prefix still matches PhoneLocal. Terms with fewer than 9 digits skip phone
        // matching.
        var tail = digits.Length >= 9 ? digits[^9..] : null;

        return await _db.Users.AsNoTracking()
            .Where(u => (u.Name != null && EF.Functions.ILike(u.Name, $"%{search}%"))
                     || (u.Email != null && EF.Functions.ILike(u.Email, $"%{search}%"))
                     || (tail != null && u.PhoneLocal != null && u.PhoneLocal.Contains(tail)))
            .OrderBy(u => u.Name)
            .Select(u => u.Id)
            .Take(SearchMatchLimit)
            .ToListAsync(ct);
    }

    public async Task<AdminSubscriptionDetailDto?> GetSubscriptionAsync(Guid ownerUserId, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return null;

        // The store-usage card stays inside this context (Branches aside); the two display
        // counts are scoped to one account, so targeted lookups beat listing every identity.
        var storesUsed = await _db.Branches.AsNoTracking()
            .CountAsync(b => b.OwnerUserId == ownerUserId && b.DeletedAt == null && b.Status == BranchStatus.Active, ct);

        var identity = await _directory.FindUsersAsync(new[] { ownerUserId }, ct);
        identity.TryGetValue(ownerUserId, out var owner);

        var usersQuery = _db.Users.AsNoTracking()
            .Where(u => u.OwnerUserId == ownerUserId && !u.IsDeleted);
        var usersUsed = await usersQuery.CountAsync(ct);
        var activeUsersUsed = await usersQuery.CountAsync(u => u.Status == UserStatus.Active, ct);

        var dto = new AdminSubscriptionDto(
            sub.Id, sub.OwnerUserId, owner?.Name, owner?.PhoneE164, owner?.Email,
            sub.Plan.Code, sub.Plan.Name, sub.Plan.MaxOutlets, sub.Plan.MaxUsers,
            sub.BillingCycle, sub.Status, sub.MrrAmount, sub.TrialStartUtc, sub.TrialEndUtc,
            sub.CurrentPeriodStartUtc, sub.CurrentPeriodEndUtc, sub.CancelledAtUtc,
            sub.SuspendedAtUtc, sub.SuspensionReason, sub.TrialEverUsed,
            sub.TrialGrantedDays, sub.TrialGrantReason, sub.TrialGrantedAtUtc);

        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.OwnerUserId == ownerUserId)
            .OrderBy(b => b.Name)
            .Select(b => new OutletSummaryDto(
                b.Id, b.Name, b.Slug, b.Type, b.Status, b.CityId,
                b.City.NameEn, b.CreatedAt, b.DeletedAt))
            .ToListAsync(ct);

        var payments = await _db.SubscriptionPayments.AsNoTracking()
            .Include(p => p.Plan)
            .Where(p => p.SubscriptionId == sub.Id)
            .OrderByDescending(p => p.SubmittedAtUtc).Take(25)
            .Select(p => new PaymentSummaryDto(
                p.Id, p.Provider, p.Status, p.Plan!.Code, p.Plan.Name, p.BillingCycle,
                p.Amount, p.FeeAmount, p.CurrencyCode, p.ProviderReference,
                p.SubmittedAtUtc, p.ReviewedAtUtc, p.RejectionReason))
            .ToListAsync(ct);

        var history = await _db.SubscriptionConversions.AsNoTracking()
            .Where(c => c.SubscriptionId == sub.Id)
            .OrderByDescending(c => c.CreatedAt).Take(30)
            .Select(c => new { c.RawFromStatus, c.RawToStatus, c.Reason,
                                c.Amount, c.CreatedAt })
            .ToListAsync(ct);

        var mapped = history.Select(c =>
        {
            (SubscriptionStatus? f, SubscriptionStatus t, string? r, decimal? amt) = (null, c.RawToStatus switch
            {
                "trialing" => SubscriptionStatus.Trialing,
                "active" => SubscriptionStatus.Active,
                "past_due" => SubscriptionStatus.PastDue,
                "grace" => SubscriptionStatus.Grace,
                "cancelled" => SubscriptionStatus.Cancelled,
                "suspended" => SubscriptionStatus.Suspended,
                "expired" => SubscriptionStatus.Expired,
                _ => SubscriptionStatus.Active,
            }, c.Reason, c.Amount);

            var from = c.RawFromStatus switch
            {
                "trialing" => (SubscriptionStatus?)SubscriptionStatus.Trialing,
                "active" => SubscriptionStatus.Active,
                "past_due" => SubscriptionStatus.PastDue,
                "grace" => SubscriptionStatus.Grace,
                "cancelled" => SubscriptionStatus.Cancelled,
                "suspended" => SubscriptionStatus.Suspended,
                "expired" => SubscriptionStatus.Expired,
                _ => null,
            };
            return new LifecycleEventDto(from, t, r, amt, c.CreatedAt);
        }).ToList();

        return new AdminSubscriptionDetailDto(
            dto, storesUsed, usersUsed, activeUsersUsed, branches, payments, mapped);
    }

    public async Task<Result<AdminSubscriptionDto>> SuspendAsync(Guid ownerUserId, string reason, Guid actorUserId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(reason)) return Error.Validation("A suspension reason is required.");

        // Loaded with tracking, because the status change below is saved through this instance.
        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");
        if (sub.Status == SubscriptionStatus.Suspended)
            return Error.Conflict("This account is already suspended.");

        // This path takes no account lock, unlike the free-month and plan-change paths.
        sub.Status = SubscriptionStatus.Suspended;
        sub.SuspendedAtUtc = DateTimeOffset.UtcNow;
        sub.SuspensionReason = reason.Trim();
        await _db.SaveChangesAsync(ct);
        // Entitlements are invalidated only after the save, so a cached read cannot repopulate
        // from the old state.
        await _entitlements.InvalidateAsync(sub.OwnerUserId, ct);

        await _conversions.TrackAsync(new ConversionEvent(
            "SubscriptionCancel",
            $"cancel.{sub.Id:N}.{sub.SuspendedAtUtc:yyyyMMddHHmm}",
            sub.SuspendedAtUtc.Value,
            new ConversionSubject(sub.OwnerUserId, null, null, null, null, null, null, null, null, null, null, null),
            sub.MrrAmount,
            "BDT",
            new Dictionary<string, string> { ["content_type"] = "subscription", ["reason"] = "suspended" },
            false), ct);

        return await RequireDtoAsync(ownerUserId, ct);
    }

    public async Task<Result<AdminSubscriptionDto>> ResumeAsync(Guid ownerUserId, Guid actorUserId, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");
        if (sub.Status != SubscriptionStatus.Suspended)
            return Error.Conflict("This account is not suspended.");

        var now = DateTimeOffset.UtcNow;
        // If the paid period is still running, the account returns to Active. With no paid period
        // and a live trial, it returns to Trialing. Otherwise it becomes Expired, even if the
        // suspension happened before the end date.
        sub.Status = sub.CurrentPeriodEndUtc is { } end && end > now ? SubscriptionStatus.Active
                   : sub.CurrentPeriodEndUtc is null && sub.TrialEndUtc is { } te && te > now ? SubscriptionStatus.Trialing
                   : SubscriptionStatus.Expired;
        sub.SuspendedAtUtc = null;
        sub.SuspensionReason = null;
        await _db.SaveChangesAsync(ct);
        await _entitlements.InvalidateAsync(sub.OwnerUserId, ct);

        return await RequireDtoAsync(ownerUserId, ct);
    }

    public async Task<Result<AdminSubscriptionDto>> AddFreeMonthsAsync(Guid ownerUserId, int months, Guid actorUserId, CancellationToken ct)
    {
        // Accepts 1 to 12 months inclusive.
        if (months is < 1 or > 12) return Error.Validation($"Add between 1 and {12} months.");

        var mutation = await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The lock is taken inside the transaction before reading, so concurrent operator
            // mutations on one account run one after another.
            await LockAccountAsync(ownerUserId, token);
            return await AddFreeMonthsCoreAsync(ownerUserId, months, token);
        }, ct);
        if (mutation.IsFailure) return mutation.Error;

        // Runs only after the transaction commits, and is skipped on failure.
        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return await RequireDtoAsync(ownerUserId, ct);
    }

    private async Task<Result<bool>> AddFreeMonthsCoreAsync(Guid ownerUserId, int months, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");

        var now = DateTimeOffset.UtcNow;
        // Suspended, Cancelled and Expired accounts are refused, which is what guarantees Extend
        // sees a current period.
        if (sub.Status is SubscriptionStatus.Suspended or SubscriptionStatus.Cancelled or SubscriptionStatus.Expired)
            return Error.Conflict("Reactivate the subscription before adding free days.");

        if (sub.Status == SubscriptionStatus.Trialing)
        {
            // A trial with no end date is extended from now. The trial price is left unchanged.
            sub.TrialEndUtc = (sub.TrialEndUtc ?? now).AddMonths(months);
        }
        else
        {
            // The month bonus must prorate the same way the day grant does: the extended
            // window should be worth exactly what the operator meant, not one price per day.
            Extend(sub, months);
            // Extending a window can un-expire a lapsed account back to Active.
            if (sub.Status is SubscriptionStatus.Grace or SubscriptionStatus.PastDue)
                sub.Status = SubscriptionStatus.Active;
        }

        await _db.SaveChangesAsync(ct);
        return true; // the payload (authoritative after-state) comes from RequireDtoAsync
    }

    /// <summary>Operator free-month arithmetic: extend the window and lower the effective
    /// price per covered month in proportion.</summary>
    internal static void Extend(Subscription sub, int months)
    {
        // Covered months must be read before PeriodBonusMonths changes, because the ratio below
        // needs both the before and after values.
        var oldCovered = Domain.Subscriptions.BillingCycles.CoveredMonths(sub.BillingCycle, sub.PeriodBonusMonths);
        // Requires a non-null CurrentPeriodEndUtc; the caller reaches this only for statuses other
        // than Trialing, Suspended, Cancelled and Expired.
        sub.CurrentPeriodEndUtc = sub.CurrentPeriodEndUtc!.Value.AddMonths(months);
        sub.PeriodBonusMonths += months;
        var newCovered = Domain.Subscriptions.BillingCycles.CoveredMonths(sub.BillingCycle, sub.PeriodBonusMonths);
        // Scales MRR by old/new covered months so the period's total value is unchanged. Example:
        // a monthly plan at 1000 with no prior bonus (covered 1) plus 2 free months gives covered
        // 3, so MRR becomes 1000 * 1 / 3 = 333.33.
        sub.MrrAmount = Math.Round(sub.MrrAmount * oldCovered / newCovered, 2, MidpointRounding.AwayFromZero);
    }

    // ----------------------------------------------------- plan migration

    public async Task<Result<ProrationPreviewDto>> PreviewMigrationAsync(Guid ownerUserId, Guid planId, BillingCycle cycle, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.AsNoTracking().Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        // A missing subscription and a missing plan produce the same not-found error.
        if (sub?.Plan is null) return Error.NotFound("No subscription found for this account.");

        var target = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == planId && p.IsActive, ct);
        if (target is null) return Error.NotFound("Selected plan not found or is not available.");

        return Result.Success(ProrationCalculator.BuildPreview(sub, sub.Plan, target, cycle, DateTimeOffset.UtcNow));
    }

    public async Task<Result<AdminSubscriptionDto>> ChangePlanAsync(Guid ownerUserId, ChangePlanInput input, Guid actorUserId, CancellationToken ct)
    {
        var mutation = await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await LockAccountAsync(ownerUserId, token);
            return await ChangePlanCoreAsync(ownerUserId, input, actorUserId, token);
        }, ct);
        if (mutation.IsFailure) return mutation.Error;

        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return await RequireDtoAsync(ownerUserId, ct);
    }

    private async Task<Result<bool>> ChangePlanCoreAsync(Guid ownerUserId, ChangePlanInput input, Guid actorUserId, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub?.Plan is null) return Error.NotFound("No subscription found for this account.");

        var target = await _db.Plans.FirstOrDefaultAsync(p => p.Id == input.PlanId && p.IsActive, ct);
        if (target is null) return Error.NotFound("Selected plan not found or is not available.");
        if (!BillingCycles.IsOffered(target, input.BillingCycle))
            return Error.Validation($"The {target.Name} plan has no {BillingCycles.Label(input.BillingCycle).ToLowerInvariant()} price.");

        var now = DateTimeOffset.UtcNow;
        var price = ProrationCalculator.PlanPrice(target, input.BillingCycle);
        // Credit is capped at the new price, so `due` never goes negative and the excess credit is
        // not carried over.
        var credit = input.ApplyCredit ? Math.Min(ProrationCalculator.CreditForChange(sub, sub.Plan, target, now), price) : 0m;
        var due = Math.Max(0m, price - credit);

        // An approved payment row records how the period was funded.
        // It shows in the account's payment history.
        _db.SubscriptionPayments.Add(new SubscriptionPayment
        {
            SubscriptionId = sub.Id,
            PlanId = target.Id,
            BillingCycle = input.BillingCycle,
            Amount = due,
            CreditApplied = credit,
            CurrencyCode = target.CurrencyCode,
            Provider = SubscriptionPaymentProvider.Admin,
            Status = PaymentVerificationStatus.Approved,
            Note = string.IsNullOrWhiteSpace(input.Note) ? "Operator plan migration" : input.Note.Trim(),
            SubmittedAtUtc = now,
            ReviewedByUserId = actorUserId,
            ReviewedAtUtc = now,
        });

        SubscriptionService.Activate(sub, target, input.BillingCycle, now);
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
