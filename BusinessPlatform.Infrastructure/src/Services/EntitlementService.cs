using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Computes the effective entitlements for a user from their subscription +
/// plan. Read-only join: subscription → plan → features, counted against the
/// authoritative business + member tables.
/// </summary>
public sealed partial class EntitlementService : IEntitlementService
{
    private readonly AppDbContext _db;
    private readonly ICacheService _cache;

    // Entitlements are read on many call sites per request but change only when a
    // subscription or plan is edited, so a short TTL with explicit invalidation hooks
    // (subscription changes, plan edits) keeps this effectively live while collapsing
    // the per-request database load to a cache read.
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private static string CacheKey(Guid userId) => $"ent:user:{userId:N}";

    public EntitlementService(AppDbContext db, ICacheService cache)
    {
        _db = db;
        _cache = cache;
    }

    public Task InvalidateAsync(Guid userId, CancellationToken ct = default)
    {
        // The in-request memo is cleared too: a data change in THIS request (approve /
        // reject / plan edit) must not be shadowed by a value computed earlier in it.
        _thisRequest.Clear();
        return _cache.RemoveAsync(CacheKey(userId), ct);
    }

    public async Task InvalidatePlanAsync(Guid planId, CancellationToken ct = default)
    {
        var ownerIds = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.PlanId == planId)
            .Select(s => s.OwnerUserId)
            .ToListAsync(ct);

        // No subscription uses this plan, so no cached entitlement can hold its features and
        // nothing is cleared.
        if (ownerIds.Count == 0) return;

        // Plan features belong to the account owner, so every member resolves to an
        // owner id — invalidating those ids alone left an invited member seeing their
        // plan revocation up to the cache TTL away. Expand the ids through account
        // membership (the owners themselves stay in the set), across tenancy: this
        // runs from platform administration.
        var memberIds = await _db.BusinessMembers.IgnoreQueryFilters()
            .Join(_db.Businesses.IgnoreQueryFilters(),
                  m => m.BusinessId, b => b.Id,
                  (m, b) => new { m, b })
            .Where(x => ownerIds.Contains(x.b.OwnerUserId) && x.m.IsActive && !x.b.IsDeleted)
            .Select(x => x.m.AegisUserId)
            .Distinct()
            .ToListAsync(ct);

        var affected = new HashSet<Guid>(ownerIds);
        affected.UnionWith(memberIds);

        // This is cleared before the shared cache entries are removed, so a read later in the same
        // request cannot reuse a memo that holds the old plan.
        _thisRequest.Clear();

        foreach (var id in affected)
            await _cache.RemoveAsync(CacheKey(id), ct);
    }

    public async Task<Guid> ResolveAccountOwnerAsync(Guid userId, CancellationToken ct)
    {
        // A subscriber is their own account owner.
        if (await _db.Subscriptions.AsNoTracking().AnyAsync(s => s.OwnerUserId == userId, ct))
            return userId;

        // Otherwise the owner of the oldest live business the user is an active member
        // of; a user with no such membership resolves to themselves.
        var fromMembership = await _db.BusinessMembers.IgnoreQueryFilters()
            .Where(m => m.AegisUserId == userId && m.IsActive)
            .Join(_db.Businesses.IgnoreQueryFilters(),
                  m => m.BusinessId, b => b.Id,
                  (m, b) => new { m, b })
            .Where(x => !x.b.IsDeleted && x.m.IsActive)
            .OrderBy(x => x.b.CreatedAtUtc)
            .Select(x => x.b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync yields Guid.Empty when no membership matches, so an empty owner id
        // is read as "no owner" and the caller resolves to itself.
        return fromMembership == Guid.Empty ? userId : fromMembership;
    }

    // Entitlement is keyed by the account OWNER (the user that holds the subscription
    // and owns the businesses being provisioned), not the caller. A member of a
    // subscribed owner's business is not itself a subscriber — Self-Assign/Invite
    // there would 403 against their own subscription — so member callers resolve
    // through membership to the owner and get that owner's feature set, while an
    // owner / solo user with no such membership resolves to themselves, unchanged.

    /// <summary>The effective entitlement for the calling user, resolved through their account owner.</summary>
    public async Task<EntitlementDto> GetForUserAsync(Guid userId, CancellationToken ct)
    {
        // This is the hottest read in the service (every team list/invite/member/team
        // call lands here), and within one request it's made repeatedly with the same
        // inputs — so memoise the whole resolution per (user, business) for the request.
        // The shared cache below is both consulted across requests AND invalidated on
        // subscription/plan changes; this layer is purely the in-request duplicate guard,
        // and is cleared in InvalidateAsync so a change made during a request is seen.
        var memo = (userId, _db.CurrentBusinessId);
        if (_thisRequest.TryGetValue(memo, out var done)) return done;

        // Every member of an account sees the owner's entitlements, not their own.
        // The owner lookup is cached per (user, current business).
        var ownerId = await _cache.GetOrSetAsync(
            $"ent:owner-of:{userId:N}:{_db.CurrentBusinessId:N}",
            Ttl,
            c => ResolveAccountOwnerAsync(userId, c),
            ct);

        var result = await _cache.GetOrSetAsync(
            CacheKey(ownerId),
            Ttl,
            c => ComputeForOwnerAsync(ownerId, c),
            ct);

        // The memo is stored per instance; it lasts only as long as the service's scoped lifetime,
        // which makes it a per-request cache.
        _thisRequest[memo] = result;
        return result;
    }

    // Per-request memo: key = (callingUserId, currentBusinessId) → computed entitlement.
    private readonly Dictionary<(Guid UserId, Guid BusinessId), EntitlementDto> _thisRequest = new();

    private async Task<EntitlementDto> ComputeForOwnerAsync(Guid ownerId, CancellationToken ct)
    {
        // A live subscription always wins. The Plan navigation and its features are
        // loaded with the subscription.
        var sub = await _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan).ThenInclude(p => p!.Features)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerId, ct);

        var now = DateTimeOffset.UtcNow;

        // No paid subscription — fall back to a desktop lifetime licence, which grants the
        // owner's plan's user/device caps and features with no subscription at all.
        if (sub is null || !sub.IsPaidAt(now))
        {
            // The licence is checked only when there is no paid subscription, and when found it
            // replaces the subscription result entirely, trial included.
            var licenced = await LifetimeForAsync(ownerId, now, ct);
            if (licenced is not null) return licenced;
        }

        // With neither a licence nor a plan-backed subscription the caller gets the locked-out
        // default: no plan, zero caps and only one branch, counter and warehouse.
        if (sub is null || sub.Plan is null) return EmptyEntitlement();

        var plan = sub.Plan;
        var isTrialing = sub.IsTrialingAt(now);
        // The subscriber may use the app during the whole paid period even after a
        // cancel (cancel = non-renewal, no refunds).
        var isActiveInPeriod = sub.IsPaidAt(now);

        // While a renewal awaits approval (provisional access), the pending payment's
        // plan decides the feature set; the caps and current-plan fields still report
        // the live subscription's plan.
        var resolvedPlan = plan;
        var provisional = sub.IsProvisionalAt(now);
        // isActiveAccess may be true while features come from the pending plan, and that pending
        // plan also has to supply the feature key.
        var isActiveAccess = sub.HasAccessAt(now) || provisional;
        IReadOnlyList<string> features;

        if (isTrialing)
        {
            // A trial unlocks every platform capability.
            features = PlatformFeatures.AllKeys;
        }
        else if (isActiveInPeriod)
        {
            // Only enabled feature rows are granted, so turning a feature off on the plan removes
            // it without deleting the row.
            features = plan.Features.Where(f => f.Enabled).Select(f => f.FeatureKey).ToArray();
        }
        else
        {
            // Past-due / expired → lockout.
            features = Array.Empty<string>();
        }

        if (provisional)
        {
            // The newest pending payment decides the plan when more than one is waiting.
            var pendingPlanId = await _db.SubscriptionPayments.AsNoTracking()
                .Where(p => p.SubscriptionId == sub.Id
                    && p.Status == PaymentVerificationStatus.Submitted)
                .OrderByDescending(p => p.SubmittedAtUtc)
                .Select(p => p.PlanId)
                .FirstOrDefaultAsync(ct);
            // PlanId is nullable, so a pending payment with no plan counts the same as having no
            // pending payment at all.
            if (pendingPlanId is { } pid)
            {
                // Emptied (downgraded off) and deleted plans both resolve empty.
                features = await _db.PlanFeatures.AsNoTracking()
                    .Where(f => f.PlanId == pid && f.Enabled)
                    .Select(f => f.FeatureKey)
                    .ToArrayAsync(ct);
            }
            else
            {
                // No pending plan: no features, and access falls back to the subscription's own.
                features = Array.Empty<string>();
                // Without a pending payment the provisional grace no longer applies, so access
                // drops back to what the subscription itself allows rather than staying on through
                // the provisional flag.
                isActiveAccess = sub.HasAccessAt(now);
            }
        }

        // ── Usage counts ─────────────────────────────────────────────────────
        var ownedBusinessIds = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.OwnerUserId == ownerId && !b.IsDeleted)
            .Select(b => b.Id)
            .ToListAsync(ct);

        var businessCount = ownedBusinessIds.Count;
        // A user who is a member of several of the owner's businesses is counted once, against the
        // distinct AegisUserId.
        var userCount = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => ownedBusinessIds.Contains(m.BusinessId) && m.IsActive)
            .Select(m => m.AegisUserId)
            .Distinct()
            .CountAsync(ct);

        var daysRemaining = isTrialing
            ? DaysFromNow(sub.TrialEndUtc, now)
            : isActiveInPeriod ? DaysFromNow(sub.CurrentPeriodEndUtc, now) : 0;

        // The add-business and add-user checks use HasAccessAt, not isActiveAccess, so provisional
        // access never opens new capacity. Example: a plan with MaxBusinesses 3 and 3 owned
        // businesses gives false either way.
        var canAddBusiness = sub.HasAccessAt(now) && businessCount < resolvedPlan.MaxBusinesses;
        var canAddUser = sub.HasAccessAt(now) && userCount < resolvedPlan.MaxUsers;

        return new EntitlementDto(
            HasSubscription: true,
            PlanId: plan.Id,
            PlanCode: plan.Code,
            PlanName: plan.Name,
            Status: sub.Status,
            IsTrialing: isTrialing,
            IsActiveAccess: isActiveAccess,
            TrialEndUtc: sub.TrialEndUtc,
            CurrentPeriodEndUtc: sub.CurrentPeriodEndUtc,
            DaysRemaining: daysRemaining,
            MaxBusinesses: resolvedPlan.MaxBusinesses,
            MaxUsers: resolvedPlan.MaxUsers,
            // A custom device cap on the subscription wins when it exceeds the plan's.
            MaxDevices: Math.Max(resolvedPlan.MaxDevices, sub.CustomMaxDevices ?? 0),
            BusinessCount: businessCount,
            UserCount: userCount,
            CanAddBusiness: canAddBusiness,
            CanAddUser: canAddUser,
            Features: features,
            SmsIncludedMonthly: resolvedPlan.SmsIncludedMonthly,
            MaxBranches: Math.Max(1, resolvedPlan.MaxBranches),
            MaxCounters: Math.Max(1, resolvedPlan.MaxCounters),
            MaxWarehouses: Math.Max(1, resolvedPlan.MaxWarehouses),
            Lifetime: null);
    }

    // ── Desktop lifetime-licence entitlement ────────────────────────────────

    /// <summary>
    /// The entitlement granted by the owner's active permanent desktop licence, or
    /// null when they have none. The licence's computer + mobile caps become the
    /// account's device limit, the plan supplies user/business limits and, while cloud
    /// services are included, the feature set, plus a <see cref="LifetimeAccessDto"/>.
    ///
    /// A licence that is not active and an elapsed <c>ExpiresAtUtc</c> both
    /// drop it (fail-closed) — a licence revoked or expired while logged in must
    /// downgrade on the next poll/login, not survive.
    /// </summary>
    private async Task<EntitlementDto?> LifetimeForAsync(Guid ownerId, DateTimeOffset now, CancellationToken ct)
    {
        var licence = await _db.DesktopLicenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.OwnerUserId == ownerId
                && l.Kind == DesktopLicenseKind.Key
                && l.Status == DesktopLicenseStatus.Active
                && (l.ExpiresAtUtc == null || l.ExpiresAtUtc > now))
            .OrderByDescending(l => l.CloudServicesUntilUtc ?? DateTimeOffset.MaxValue)
            .ThenByDescending(l => l.CreatedAtUtc)
            .Select(l => new
            {
                l.Id,
                l.PlanCode,
                l.MaxDevices,
                l.MaxMobileDevices,
                Entitlements = l.Entitlements,
                l.CloudServicesUntilUtc,
                Computers = l.Activations.Count(a => a.DeactivatedAtUtc == null && a.Platform != "android"),
                Phones = l.Activations.Count(a => a.DeactivatedAtUtc == null && a.Platform == "android"),
            })
            .FirstOrDefaultAsync(ct);

        if (licence is null) return null;

        var plan = await _db.Plans.AsNoTracking()
            .Include(p => p.Features)
            .FirstOrDefaultAsync(p => p.Code == licence.PlanCode, ct);

        // A licence whose plan code matches no plan grants nothing here; the caller then falls
        // back to the subscription path or the empty entitlement.
        if (plan is null) return null;

        var cloudIncluded = BusinessPlatform.Domain.Desktop.LifetimeCloud.IsOn(
            licence.Entitlements, licence.CloudServicesUntilUtc, now);

        var ownedBusinessIds = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.OwnerUserId == ownerId && !b.IsDeleted)
            .Select(b => b.Id)
            .ToListAsync(ct);

        var userCount = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => ownedBusinessIds.Contains(m.BusinessId) && m.IsActive)
            .Select(m => m.AegisUserId)
            .Distinct()
            .CountAsync(ct);

        int? daysRemaining = 0;
        if (cloudIncluded)
            daysRemaining = licence.CloudServicesUntilUtc is { } until ? DaysFromNow(until, now) : null;

        return new EntitlementDto(
            HasSubscription: true,
            PlanId: plan.Id,
            PlanCode: plan.Code,
            PlanName: plan.Name,
            Status: cloudIncluded ? SubscriptionStatus.Active : SubscriptionStatus.Expired,
            IsTrialing: false,
            IsActiveAccess: cloudIncluded,
            TrialEndUtc: null,
            CurrentPeriodEndUtc: licence.CloudServicesUntilUtc,
            DaysRemaining: daysRemaining,
            MaxBusinesses: plan.MaxBusinesses,
            MaxUsers: plan.MaxUsers,
            MaxDevices: Math.Max(plan.MaxDevices, licence.MaxDevices + licence.MaxMobileDevices),
            BusinessCount: ownedBusinessIds.Count,
            UserCount: userCount,
            CanAddBusiness: cloudIncluded && ownedBusinessIds.Count < plan.MaxBusinesses,
            CanAddUser: cloudIncluded && userCount < plan.MaxUsers,
            Features: cloudIncluded
                ? plan.Features.Where(f => f.Enabled).Select(f => f.FeatureKey).ToArray()
                : Array.Empty<string>(),
            SmsIncludedMonthly: plan.SmsIncludedMonthly,
            MaxBranches: Math.Max(1, plan.MaxBranches),
            MaxCounters: Math.Max(1, plan.MaxCounters),
            MaxWarehouses: Math.Max(1, plan.MaxWarehouses),
            Lifetime: new LifetimeAccessDto(
                LicenseId: licence.Id,
                PlanCode: plan.Code,
                PlanName: plan.Name,
                Computers: licence.MaxDevices,
                Phones: licence.MaxMobileDevices,
                ActiveComputers: licence.Computers,
                ActivePhones: licence.Phones,
                CloudSyncActive: cloudIncluded,
                CloudSyncUntilUtc: licence.CloudServicesUntilUtc,
                CloudSyncYearlyPrice: plan.PriceDesktopCloudYearly,
                CurrencyCode: plan.CurrencyCode));
    }

    public async Task<bool> CanAddBusinessAsync(Guid ownerUserId, CancellationToken ct)
        => (await GetForUserAsync(ownerUserId, ct)).CanAddBusiness;

    public async Task<bool> HasFeatureAsync(Guid userId, string featureKey, CancellationToken ct)
    {
        var ent = await GetForUserAsync(userId, ct);
        // A feature key in the list counts only while access is active, so an expired account with
        // stale keys gets false.
        return ent.IsActiveAccess && ent.Features.Contains(featureKey);
    }

    private static int DaysFromNow(DateTimeOffset? until, DateTimeOffset now)
    {
        if (until is null || until <= now) return 0;
        // Any part of a day counts as a whole day. Example: 0.2 days left gives 1, and a moment
        // already past gives 0, never a negative number.
        return (int)Math.Ceiling((until.Value - now).TotalDays);
    }

    private static EntitlementDto EmptyEntitlement() => new(
        HasSubscription: false,
        PlanId: null,
        PlanCode: null,
        PlanName: null,
        Status: SubscriptionStatus.Expired,
        IsTrialing: false,
        IsActiveAccess: false,
        TrialEndUtc: null,
        CurrentPeriodEndUtc: null,
        DaysRemaining: 0,
        MaxBusinesses: 0,
        MaxUsers: 0,
        MaxDevices: 0,
        BusinessCount: 0,
        UserCount: 0,
        CanAddBusiness: false,
        CanAddUser: false,
        Features: Array.Empty<string>(),
        SmsIncludedMonthly: 0,
        MaxBranches: 1,
        MaxCounters: 1,
        MaxWarehouses: 1,
        Lifetime: null);
}
