/*
 * Runs operator actions over customer subscriptions: a dependency health report, paged and
 * single-account subscription views, suspend and resume, free-month grants and plan migration with
 * proration. Reads use AsNoTracking queries on the shared AppDbContext. Mutations load tracked
 * entities, save, then invalidate the owner's entitlements so later checks see the new state.
 * Free-month grants and plan changes run their core inside UnitOfWork.InTransactionAsync, awaiting
 * LockAccountAsync before reading the subscription. Each mutation returns the account's
 * after-state from RequireDtoAsync rather than from the entity it just edited.
 */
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
    /// <summary>
    /// One context serves both the no-tracking reads and the tracked mutations, so mutation methods
    /// must keep to the load, change, SaveChangesAsync order they use here.
    /// </summary>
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

    /// <summary>
    /// Both options objects are unwrapped once here, so the health report shows the settings as
    /// they were when this service was built.
    /// </summary>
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

    // ---------------------------------------------------------------- system health

    public async Task<PlatformHealthDto> GetHealthAsync(CancellationToken ct)
    {
        // Services are added in a fixed order: database, cache, email, notifications, storage.
        // Only the first two are timed live probes; the rest report configuration state with 0 ms.
        var services = new List<ServiceHealthDto>();

        // Database — a round trip via the provider.
        services.Add(await ProbeAsync("database", "Database (PostgreSQL)", async () =>
            await _db.Database.CanConnectAsync(ct) ? ("healthy", "Connected") : ("down", "Cannot connect")));

        // Cache — set/get round trip (touches Redis when configured, the in-memory LRU otherwise).
        services.Add(await ProbeAsync("cache", RedisConfigured() ? "Cache (Redis)" : "Cache (in-memory)", async () =>
        {
            // A fresh token gives every check a new key. A miss runs the factory and returns the
            // token, so any other value means the cache returned something it should not have.
            var token = Guid.NewGuid().ToString("N");
            var value = await _cache.GetOrSetAsync("health:ping:" + token, TimeSpan.FromSeconds(5), _ => Task.FromResult(token), ct);
            return value == token ? ("healthy", RedisConfigured() ? "Redis round-trip OK" : "In-memory round-trip OK")
                                  : ("degraded", "Ping value mismatch");
        }));

        // Email, notifications, storage — configuration state (no outbound call or spend).
        services.Add(_email.IsConfigured
            ? new ServiceHealthDto("email", "Email (SMTP)", "healthy", $"{_email.Host}:{_email.Port}", 0)
            : new ServiceHealthDto("email", "Email (SMTP)", "not_configured", "SMTP host not set — using log-only sender", 0));

        // The provider is judged by its runtime class name. Any sender whose type name contains
        // "Log", in any case, is reported as not configured.
        var notifSender = _notifications.GetType().Name;
        var notifLive = !notifSender.Contains("Log", StringComparison.OrdinalIgnoreCase);
        services.Add(notifLive
            ? new ServiceHealthDto("notifications", "SMS / Notifications", "healthy", notifSender, 0)
            : new ServiceHealthDto("notifications", "SMS / Notifications", "not_configured", "No provider configured — notifications are logged only", 0));

        // Storage counts as configured only when all three of AccountId, BucketName and
        // AccessKeyId are non-blank.
        var storageConfigured = !string.IsNullOrWhiteSpace(_storage.AccountId)
                                && !string.IsNullOrWhiteSpace(_storage.BucketName)
                                && !string.IsNullOrWhiteSpace(_storage.AccessKeyId);
        services.Add(storageConfigured
            ? new ServiceHealthDto("storage", "Object storage (R2/S3)", "healthy", _storage.BucketName, 0)
            : new ServiceHealthDto("storage", "Object storage (R2/S3)", "not_configured", "Storage credentials not set", 0));

        // Overall status is the worst of down, then degraded, then healthy. "not_configured" does
        // not lower it, so an unset SMTP host with a reachable database still reports "healthy".
        var overall = services.Any(s => s.Status == "down") ? "down"
                    : services.Any(s => s.Status == "degraded") ? "degraded" : "healthy";
        return new PlatformHealthDto(overall, DateTimeOffset.UtcNow, services);
    }

    /// <summary>
    /// Times one probe and turns any exception into a "down" row carrying the exception message, so
    /// one failing dependency still yields a full report.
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

    /// <summary>
    /// The environment variable is consulted only when the connection string is null. A blank
    /// "Redis" entry in configuration counts as not configured, and BP_REDIS is never read in that
    /// case.
    /// </summary>
    private bool RedisConfigured() =>
        !string.IsNullOrWhiteSpace(_config.GetConnectionString("Redis")
                                   ?? Environment.GetEnvironmentVariable("BP_REDIS"));

    // ---------------------------------------------------------------- subscriptions

    public async Task<PagedResult<AdminSubscriptionDto>> ListSubscriptionsAsync(
        AdminSubscriptionFilter filter, PageRequest page, CancellationToken ct)
    {
        // The query is read-only, so tracking is off. The filters below narrow it step by step.
        var query = _db.Subscriptions.AsNoTracking()
            .AsQueryable();

        // A null Status or PlanId means that filter is not applied.
        if (filter.Status is { } status) query = query.Where(s => s.Status == status);
        if (filter.PlanId is { } planId) query = query.Where(s => s.PlanId == planId);
        // Demo accounts are listed only when the filter asks for them, and then on their own.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        // Demo and non-demo owners never mix. Demo=true returns only the demo owners' rows, and
        // Demo=false excludes them.
        query = filter.Demo
            ? query.Where(s => demoOwners.Contains(s.OwnerUserId))
            : query.Where(s => !demoOwners.Contains(s.OwnerUserId));

        // Free-text search matches the account holder. Resolve the matching owner ids up front
        // and filter by Id.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The search term is trimmed, and the query keeps only subscriptions whose OwnerUserId
            // is among the returned ids.
            var matchedIds = await SearchUsersAsync(filter.Search!.Trim(), ct);
            query = query.Where(s => matchedIds.Contains(s.OwnerUserId));
        }

        // The count runs before paging, so the total covers every filtered row, not just this
        // page.
        var total = await query.CountAsync(ct);
        // Sorting newest first before Skip/Take keeps page boundaries consistent. The page size
        // used is the normalized one that the result also reports.
        var items = await SubRows(query
            .OrderByDescending(s => s.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize))
            .ToListAsync(ct);

        // The page's rows go through the same builder as a single account, so both agree.
        var dtos = await BuildRowsAsync(items, ct);
        return new PagedResult<AdminSubscriptionDto>(dtos, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<AdminSubscriptionDetailDto?> GetSubscriptionAsync(Guid ownerUserId, CancellationToken ct)
    {
        // A null result means no subscription exists for this owner. In that case no payment query
        // runs.
        var dto = await LoadDtoAsync(ownerUserId, ct);
        if (dto is null) return null;

        // The latest 25 payments of the subscription shown, newest first.
        var payments = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.SubscriptionId == dto.SubscriptionId)
            .OrderByDescending(p => p.SubmittedAtUtc).Take(25)
            .Select(p => new
            {
                Payment = p,
                PlanName = _db.Plans.Where(x => x.Id == p.PlanId).Select(x => x.Name).FirstOrDefault() ?? "",
                CouponCode = p.Coupon != null ? p.Coupon.Code : null,
            })
            .ToListAsync(ct);

        // Each payment is mapped with the owner's name and email from the already-loaded row, so
        // no extra lookup is made per payment.
        return new AdminSubscriptionDetailDto(dto, payments
            .Select(x => SubscriptionPaymentService.Map(x.Payment, x.PlanName, ownerUserId, x.CouponCode, dto.OwnerName, dto.OwnerEmail))
            .ToList());
    }

    public async Task<Result<AdminSubscriptionDto>> SuspendAsync(Guid ownerUserId, string reason, Guid actorUserId, CancellationToken ct)
    {
        // Validation comes before any database access. The trimmed reason is what gets stored.
        if (string.IsNullOrWhiteSpace(reason)) return Error.Validation("A suspension reason is required.");

        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");
        // Rejecting a repeat suspension keeps the original SuspendedAtUtc and reason intact.
        if (sub.Status == SubscriptionStatus.Suspended)
            return Error.Conflict("This account is already suspended.");

        sub.Status = SubscriptionStatus.Suspended;
        sub.SuspendedAtUtc = DateTimeOffset.UtcNow;
        sub.SuspensionReason = reason.Trim();
        await _db.SaveChangesAsync(ct);
        // Entitlements are invalidated only after the save, so a re-read cannot pick up the
        // pre-suspension status.
        await _entitlements.InvalidateAsync(sub.OwnerUserId, ct);

        // The event is tracked after the status is already saved. The event id joins the
        // subscription id with the suspension minute, so two suspensions of one subscription
        // within the same minute share an id. The value is the current MRR in a fixed "BDT"
        // currency.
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
        // The status is rebuilt from the dates. A paid period still running gives Active. With no
        // paid period, a future trial end gives Trialing. Anything else gives Expired. For
        // example, a period that ended yesterday plus a trial ending next week gives Expired,
        // because the trial counts only when CurrentPeriodEndUtc is null.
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
        // Accepts 1 to 12 months inclusive. Out-of-range values return a validation error before
        // any transaction opens.
        if (months is < 1 or > 12) return Error.Validation($"Add between 1 and {12} months.");

        // The lock and the core change share one transaction, so the read, the extension and the
        // save form one unit.
        var mutation = await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await LockAccountAsync(ownerUserId, token);
            return await AddFreeMonthsCoreAsync(ownerUserId, months, token);
        }, ct);
        // On failure the error is returned as is, and entitlements are left untouched.
        if (mutation.IsFailure) return mutation.Error;

        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return await RequireDtoAsync(ownerUserId, ct);
    }

    private async Task<Result<bool>> AddFreeMonthsCoreAsync(Guid ownerUserId, int months, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");

        var now = DateTimeOffset.UtcNow;
        // Only Trialing, Active and PastDue (or other remaining statuses) get past this check.
        // Lapsed or stopped accounts must be reactivated first.
        if (sub.Status is SubscriptionStatus.Suspended or SubscriptionStatus.Cancelled or SubscriptionStatus.Expired)
            return Error.Conflict("Reactivate the subscription before adding free days.");

        if (sub.Status == SubscriptionStatus.Trialing)
        {
            // A trial is extended from its current end, or from now when none is set. For example,
            // a trial ending 10 March plus 2 months ends 10 May. The MRR is left unchanged for
            // trials.
            sub.TrialEndUtc = (sub.TrialEndUtc ?? now).AddMonths(months);
        }
        else
        {
            // The month bonus must prorate the same way the day grant does: the extended
            // window should be worth exactly what the operator meant, not one price per day.
            Extend(sub, months);
            // Extending a window can un-expire a lapsed account back to Active.
            if (sub.Status is SubscriptionStatus.PastDue)
                sub.Status = SubscriptionStatus.Active;
        }

        await _db.SaveChangesAsync(ct);
        return true; // the payload (authoritative after-state) comes from RequireDtoAsync
    }

    /// <summary>Operator free-month arithmetic: extend the window and lower the effective
    /// price per covered month in proportion.</summary>
    internal static void Extend(Subscription sub, int months)
    {
        // The old coverage must be read before PeriodBonusMonths grows. Otherwise both sides of
        // the ratio would be equal and the price would not drop. For example, if coverage goes
        // from 12 to 14 months, an MRR of 1200 becomes 1200 × 12 / 14 = 1028.5714, rounded to
        // 1028.57.
        var oldCovered = Domain.Subscriptions.BillingCycles.CoveredMonths(sub.BillingCycle, sub.PeriodBonusMonths);
        sub.CurrentPeriodEndUtc = sub.CurrentPeriodEndUtc!.Value.AddMonths(months);
        sub.PeriodBonusMonths += months;
        var newCovered = Domain.Subscriptions.BillingCycles.CoveredMonths(sub.BillingCycle, sub.PeriodBonusMonths);
        // Rounds to two decimals with midpoints away from zero, so 10.005 becomes 10.01.
        sub.MrrAmount = Math.Round(sub.MrrAmount * oldCovered / newCovered, 2, MidpointRounding.AwayFromZero);
    }

    // ----------------------------------------------------- plan migration

    public async Task<Result<ProrationPreviewDto>> PreviewMigrationAsync(Guid ownerUserId, Guid planId, BillingCycle cycle, CancellationToken ct)
    {
        // A preview only reads. Tracking is off and nothing is saved.
        var sub = await _db.Subscriptions.AsNoTracking().Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        // A missing subscription and a subscription without a loaded plan both give the same
        // NotFound.
        if (sub?.Plan is null) return Error.NotFound("No subscription found for this account.");

        // Only active plans can be targets, the same rule ChangePlanCoreAsync applies.
        var target = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == planId && p.IsActive, ct);
        if (target is null) return Error.NotFound("Selected plan not found or is not available.");

        return Result.Success(ProrationCalculator.BuildPreview(sub, sub.Plan, target, cycle, DateTimeOffset.UtcNow));
    }

    public async Task<Result<AdminSubscriptionDto>> ChangePlanAsync(Guid ownerUserId, ChangePlanInput input, Guid actorUserId, CancellationToken ct)
    {
        // Same pattern as the free-month grant: lock and change in one transaction, then
        // invalidate entitlements and read back the after-state.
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
        // The target plan must offer the requested cycle before any price is computed.
        if (!BillingCycles.IsOffered(target, input.BillingCycle))
            return Error.Validation($"The {target.Name} plan has no {BillingCycles.Label(input.BillingCycle).ToLowerInvariant()} price.");

        var now = DateTimeOffset.UtcNow;
        var price = ProrationCalculator.PlanPrice(target, input.BillingCycle);
        // Credit is capped at the new price and is zero when ApplyCredit is false. For example,
        // with a price of 1000, a credit of 1200 becomes 1000 and the amount due is 0. A credit of
        // 300 leaves 700 due.
        var credit = input.ApplyCredit ? Math.Min(ProrationCalculator.CreditForChange(sub, sub.Plan, target, now), price) : 0m;
        // The floor at zero keeps the recorded amount from going negative.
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
            Provider = SubscriptionPaymentProvider.Other,
            Status = PaymentVerificationStatus.Verified,
            Note = string.IsNullOrWhiteSpace(input.Note) ? "Operator plan migration" : input.Note.Trim(),
            SubmittedAtUtc = now,
            ReviewedByUserId = actorUserId,
            ReviewedAtUtc = now,
        });

        // The payment row added above and whatever SubscriptionService.Activate changes on the
        // tracked entities are written by this one SaveChangesAsync, inside the surrounding
        // transaction.
        SubscriptionService.Activate(sub, target, input.BillingCycle, now);
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
