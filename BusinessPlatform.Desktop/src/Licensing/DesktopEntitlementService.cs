using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// Decorates the cloud <see cref="IEntitlementService"/> for desktop mode.
///
/// Identity and the org tree (businesses / branches / users) are served by the
/// cloud service. The plan and the feature set, however, are taken from the
/// loaded license envelope.
///
/// When no valid envelope is loaded the app is treated as subscription-locked:
/// no active access and no features.
/// </summary>
public sealed class DesktopEntitlementService : IEntitlementService
{
    private readonly IEntitlementService inner;
    private readonly DesktopLicenseManager licenses;
    private readonly AppDbContext db;
    private readonly ICacheService cache;

    public DesktopEntitlementService(
        IEntitlementService inner,
        DesktopLicenseManager licenses,
        AppDbContext db,
        ICacheService cache)
    {
        this.inner = inner;
        this.licenses = licenses;
        this.db = db;
        this.cache = cache;
    }

    public async Task<EntitlementDto> GetForUserAsync(Guid userId, CancellationToken ct)
    {
        var baseline = await inner.GetForUserAsync(userId, ct);
        var license = licenses.Current;

        // The cloud baseline is fetched first so org counts and identity survive; only plan fields
        // are overridden.
        if (!license.IsValid)
        {
            // No valid license loaded: nothing is usable.
            return baseline with
            {
                IsActiveAccess = false,
                IsTrialing = false,
                Features = Array.Empty<string>(),
                CanAddBusiness = false,
                CanAddUser = false,
            };
        }

        var claims = license.Claims!;
        // The catalog is queried even when the envelope embeds its own plan, because the catalog
        // supplies the Id and possibly the Name.
        var plan = Resolve(claims, await PlanAsync(license.Claims!.PlanCode, ct));
        // Only reachable when the envelope embeds no plan and the code is not in the catalog; the
        // result is locked like an invalid license.
        if (plan is null)
        {
            return baseline with { IsActiveAccess = false, Features = Array.Empty<string>() };
        }

        return baseline with
        {
            HasSubscription = true,
            PlanId = plan.Id,
            PlanCode = plan.Code,
            PlanName = plan.Name,
            Status = BusinessPlatform.Domain.Enums.SubscriptionStatus.Active,
            IsTrialing = false,
            IsActiveAccess = true,
            TrialEndUtc = null,
            CurrentPeriodEndUtc = license.Claims.ExpiresAtUtc,
            DaysRemaining = null,
            MaxBusinesses = plan.MaxBusinesses,
            MaxUsers = plan.MaxUsers,
            MaxDevices = plan.MaxDevices,
            CanAddBusiness = baseline.BusinessCount < plan.MaxBusinesses,
            CanAddUser = baseline.UserCount < plan.MaxUsers,
            Features = plan.Features,
            MaxBranches = Math.Max(1, plan.MaxBranches),
            MaxCounters = Math.Max(1, plan.MaxCounters),
            MaxWarehouses = Math.Max(1, plan.MaxWarehouses),
        };
    }

    public Task<Guid> ResolveAccountOwnerAsync(Guid userId, CancellationToken ct)
        => inner.ResolveAccountOwnerAsync(userId, ct);

    public async Task<bool> CanAddBusinessAsync(Guid ownerUserId, CancellationToken ct)
        => (await GetForUserAsync(ownerUserId, ct)).CanAddBusiness;

    public async Task<bool> HasFeatureAsync(Guid userId, string featureKey, CancellationToken ct)
    {
        var e = await GetForUserAsync(userId, ct);
        // IsActiveAccess is checked as well as the list, so a locked result grants nothing even if
        // it carried features.
        return e.IsActiveAccess && e.Features.Contains(featureKey);
    }

    public Task InvalidateAsync(Guid userId, CancellationToken ct = default)
        => inner.InvalidateAsync(userId, ct);

    public Task InvalidatePlanAsync(Guid planId, CancellationToken ct = default)
        => inner.InvalidatePlanAsync(planId, ct);

    // ---- Internals ----

    private sealed record LicensedPlan(
        Guid? Id,
        string Code,
        string Name,
        int MaxBusinesses,
        int MaxUsers,
        int MaxDevices,
        int MaxBranches,
        int MaxCounters,
        int MaxWarehouses,
        string[] Features);

    /// <summary>
    /// Builds the effective plan from the license envelope. When the envelope
    /// embeds features and limits, those are what the desktop runs on. The plan
    /// catalog only supplies the Id, and the display Name when the envelope
    /// carries none.
    /// </summary>
    private static LicensedPlan? Resolve(
        Application.Desktop.DesktopLicenseClaims claims,
        LicensedPlan? local)
    {
        var features = claims.PlanFeatures;
        var limits = claims.PlanLimits;
        // Both features and limits must be embedded; one without the other is treated as nothing
        // embedded.
        if (features is null || limits is null)
        {
            // Nothing embedded in the envelope: fall back to the plan catalog.
            return local;
        }

        return new LicensedPlan(
            local?.Id,
            claims.PlanCode,
            string.IsNullOrWhiteSpace(limits.Name) ? local?.Name ?? claims.PlanCode : limits.Name,
            limits.MaxBusinesses,
            limits.MaxUsers,
            limits.MaxDevices,
            limits.MaxBranches,
            limits.MaxCounters,
            limits.MaxWarehouses,
            features.Where(k => KnownFeatures.Contains(k) && !DesktopFeatures.CloudOnly.Contains(k)).Distinct(StringComparer.Ordinal).ToArray());
    }

    private static readonly HashSet<string> KnownFeatures =
        new(PlatformFeatures.AllKeys, StringComparer.Ordinal);

    private Task<LicensedPlan?> PlanAsync(string code, CancellationToken ct)
        => cache.GetOrSetAsync(
            "desktop:plan:" + code,
            TimeSpan.FromMinutes(5),
            async c =>
            {
                var p = await db.Plans.AsNoTracking()
                    .Include(x => x.Features)
                    .FirstOrDefaultAsync(x => x.Code == code, c);

                return p is null
                    ? null
                    : new LicensedPlan(
                        p.Id, p.Code, p.Name,
                        p.MaxBusinesses, p.MaxUsers, p.MaxDevices,
                        p.MaxBranches, p.MaxCounters, p.MaxWarehouses,
                        p.Features.Where(f => f.Enabled && !DesktopFeatures.CloudOnly.Contains(f.FeatureKey))
                         .Select(f => f.FeatureKey).ToArray());
            },
            ct);
}
