using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Application-layer CRUD for the subscription plan catalogue.</summary>
public sealed class PlanService : IPlanService
{
    private readonly AppDbContext _db;
    private readonly IEntitlementService _entitlements;

    public PlanService(AppDbContext db, IEntitlementService entitlements) => (_db, _entitlements) = (db, entitlements);

    public async Task<IReadOnlyList<PlanDto>> ListAsync(bool includeInactive, CancellationToken ct)
    {
        var q = _db.Plans.AsNoTracking().Include(p => p.Features).AsQueryable();
        if (!includeInactive) q = q.Where(p => p.IsActive);
        var list = await q.OrderBy(p => p.DisplayOrder).ToListAsync(ct);
        // Map reads Features, so the Include above is required. Without it every plan would report
        // an empty feature list.
        return list.Select(Map).ToList();
    }

    public async Task<PlanDto?> GetAsync(Guid id, CancellationToken ct)
    {
        var p = await _db.Plans.AsNoTracking().Include(x => x.Features).FirstOrDefaultAsync(x => x.Id == id, ct);
        return p is null ? null : Map(p);
    }

    public async Task<Result<PlanDto>> CreateAsync(UpsertPlanInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Code)) return Error.Validation("Plan code is required.");
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Plan name is required.");

        // Codes must be unique across all plans, active or inactive.
        if (await _db.Plans.AnyAsync(p => p.Code == input.Code, ct))
            return Error.Conflict($"A plan with code '{input.Code}' already exists.", null);

        var plan = new Plan { Code = input.Code.Trim() };
        Apply(plan, input);
        _db.Plans.Add(plan);
        // Keep exactly one "most popular" plan: promoting this one demotes any other that still carries the flag.
        if (input.IsPopular) await ClearPopularExceptAsync(plan, ct);
        // The new plan and any popular-flag demotions are committed together in this single save.
        await _db.SaveChangesAsync(ct);
        return BusinessPlatform.Application.Common.Result.Success(Map(plan));
    }

    public async Task<Result<PlanDto>> UpdateAsync(Guid id, UpsertPlanInput input, CancellationToken ct)
    {
        var plan = await _db.Plans.Include(p => p.Features).FirstOrDefaultAsync(p => p.Id == id, ct);
        if (plan is null) return Error.NotFound("Plan not found.");

        // The case-insensitive comparison means that changing only the letter case of a plan's own
        // code skips the uniqueness query.
        if (!string.Equals(plan.Code, input.Code, StringComparison.OrdinalIgnoreCase)
            && await _db.Plans.AnyAsync(p => p.Code == input.Code && p.Id != id, ct))
            return Error.Conflict($"A plan with code '{input.Code}' already exists.", null);

        plan.Code = input.Code.Trim();
        Apply(plan, input);
        // Keep exactly one "most popular" plan: promoting this one demotes any other that still carries the flag.
        if (input.IsPopular) await ClearPopularExceptAsync(plan, ct);
        await _db.SaveChangesAsync(ct);
        // Editing a plan must be reflected immediately, so cached entitlements for this plan are invalidated.
        await _entitlements.InvalidatePlanAsync(plan.Id, ct);
        return BusinessPlatform.Application.Common.Result.Success(Map(plan));
    }

    /// <summary>Demote any other plan still flagged "most popular" — at most one plan in the catalogue carries the flag.</summary>
    private async Task ClearPopularExceptAsync(Plan keep, CancellationToken ct)
    {
        // The query is tracked, so the flag changes are picked up by the caller's
        // SaveChangesAsync. On create, the new plan is not yet in the store, so it can never be
        // returned here.
        foreach (var other in await _db.Plans.Where(p => p.IsPopular && p.Id != keep.Id).ToListAsync(ct))
            other.IsPopular = false;
    }

    private void Apply(Plan plan, UpsertPlanInput input)
    {
        plan.Name = input.Name.Trim();
        plan.Description = input.Description;
        plan.PriceMonthly = input.PriceMonthly;
        plan.CurrencyCode = string.IsNullOrWhiteSpace(input.CurrencyCode) ? "BDT" : input.CurrencyCode;
        // Worked example for the yearly price: monthly 1000 with 15% gives 1000 × 12 × 0.85 =
        // 10200. An Amount discount of 2000 gives 10000, and an Amount of 15000 gives 0.
        // Percentages are clamped to 0–100 and rounded to whole units.
        plan.YearlyDiscountType = input.YearlyDiscountType;
        plan.YearlyDiscountValue = input.YearlyDiscountValue;
        // What the customer actually pays for the year: the price × 12 less the configured discount
        // (a percentage, or a money amount), never negative. Without a discount type the submitted yearly
        // price is used as is.
        plan.PriceYearly = input.YearlyDiscountType switch
        {
            YearlyDiscountType.Percent => Math.Round(input.PriceMonthly * 12m * (1m - Math.Clamp(input.YearlyDiscountValue, 0m, 100m) / 100m), 0, MidpointRounding.AwayFromZero),
            YearlyDiscountType.FixedAmount => Math.Max(0m, input.PriceMonthly * 12m - Math.Max(0m, input.YearlyDiscountValue)),
            _                             => input.PriceYearly
        };
        // Optional fields: null keeps the stored value, and a negative price is stored as 0.
        if (input.PriceQuarterly is { } q)  plan.PriceQuarterly   = Math.Max(0m, q);
        if (input.PriceHalfYearly is { } h) plan.PriceHalfYearly  = Math.Max(0m, h);
        // Bonus months — how many EXTRA free months the 3/6/12-month option gets. Clamped 0–12.
        if (input.BonusMonthsQuarterly is { } bq)  plan.BonusMonthsQuarterly  = Math.Clamp(bq, 0, 12);
        if (input.BonusMonthsHalfYearly is { } bh) plan.BonusMonthsHalfYearly = Math.Clamp(bh, 0, 12);
        if (input.BonusMonthsYearly is { } by)     plan.BonusMonthsYearly     = Math.Clamp(by, 0, 12);

        if (input.PriceDesktopLifetime is { } dl)     plan.PriceDesktopLifetime     = Math.Max(0m, dl);
        if (input.PriceDesktopCloudYearly is { } dc)  plan.PriceDesktopCloudYearly  = Math.Max(0m, dc);
        if (input.PriceDesktopLifetimeList is { } dll) plan.PriceDesktopLifetimeList = Math.Max(0m, dll);
        // Lifetime pack device counts are at least 1, whereas the subscription packs below may be
        // 0.
        if (input.DesktopDevices is { } dd)           plan.DesktopDevices           = Math.Clamp(dd, 1, 100);
        // Mobile pack + combo, mirroring desktop; device count clamped to the same ceiling as desktop.
        if (input.PriceMobileLifetime is { } ml)      plan.PriceMobileLifetime      = Math.Max(0m, ml);
        if (input.PriceMobileLifetimeList is { } mll) plan.PriceMobileLifetimeList  = Math.Max(0m, mll);
        if (input.MobileDevices is { } md)            plan.MobileDevices            = Math.Clamp(md, 1, 100);
        if (input.PriceComboLifetime is { } cl)       plan.PriceComboLifetime       = Math.Max(0m, cl);
        if (input.PriceComboLifetimeList is { } cll)  plan.PriceComboLifetimeList   = Math.Max(0m, cll);
        // Subscription free device (POS) pack per platform, clamped to a 0–100 ceiling.
        if (input.SubscriptionDesktopDevices is { } sd) plan.SubscriptionDesktopDevices = Math.Clamp(sd, 0, 100);
        if (input.SubscriptionMobileDevices  is { } sm) plan.SubscriptionMobileDevices  = Math.Clamp(sm, 0, 100);
        // SMS: included monthly balance + the workspace's per-SMS rate override. A non-positive rate is an
        // invalid SMS price, so it falls back to the platform default (null) rather than persisting a bogus value.
        plan.SmsIncludedMonthly = Math.Max(0, input.SmsIncludedMonthly);
        // The pattern "is > 0" is false for null as well, so a missing rate also stores null.
        plan.SmsRatePerSms = input.SmsRatePerSms is > 0 ? input.SmsRatePerSms : null;
        // These limits and TrialDays are copied as given, with no clamping.
        plan.MaxBusinesses = input.MaxBusinesses;
        plan.MaxUsers = input.MaxUsers;
        plan.MaxDevices = input.MaxDevices;
        // Location caps are never below 1, so PlanCaps always allows at least one active location
        // of each kind. Null keeps the current cap.
        if (input.MaxBranches is { } mb)   plan.MaxBranches = Math.Max(1, mb);
        if (input.MaxCounters is { } mc)   plan.MaxCounters = Math.Max(1, mc);
        if (input.MaxWarehouses is { } mw) plan.MaxWarehouses = Math.Max(1, mw);
        plan.TrialDays = input.TrialDays;
        plan.DisplayOrder = input.DisplayOrder;
        plan.IsActive = input.IsActive;
        plan.IsPublic = input.IsPublic;
        // The flag is set on this plan here, and callers then demote every other plan after Apply
        // returns.
        plan.IsPopular = input.IsPopular;

        // null = leave entitlements untouched (a partial update sends no list and must not wipe the plan's
        // features). A present list is applied as a SET operation: absent keys are removed outright rather than
        // soft-disabled.
        if (input.Features is not null)
        {
            // The set is case-insensitive, so submitted keys that differ only in case collapse
            // into one.
            var desired = new HashSet<string>(input.Features, StringComparer.OrdinalIgnoreCase);
            // Remove DB rows no longer in the set
            foreach (var toRemove in plan.Features.Where(f => !desired.Contains(f.FeatureKey)).ToList())
            {
                plan.Features.Remove(toRemove);
                // Removing the item from the collection alone does not delete the row. This call
                // also marks it Deleted in the context.
                _db.Set<PlanFeature>().Remove(toRemove);  // also delete from store
            }
            // Ensure all desired keys are enabled (upsert)
            foreach (var existing in plan.Features) { existing.Enabled = true; }
            // Add new keys
            var existing2 = new HashSet<string>(plan.Features.Select(f => f.FeatureKey), StringComparer.OrdinalIgnoreCase);
            // The existing keys are compared case-insensitively. A stored "Sales" is therefore
            // kept and not added again as "sales".
            foreach (var k in desired.Where(k => !existing2.Contains(k)))
                plan.Features.Add(new PlanFeature { PlanId = plan.Id, FeatureKey = k, Enabled = true });
        }
    }

    /// <summary>
    /// Only enabled features are listed, sorted by key. Disabled rows stay in the store but are
    /// hidden from callers.
    /// </summary>
    internal static PlanDto Map(Plan p) => new(
        p.Id, p.Code, p.Name, p.Description,
        p.PriceMonthly, p.PriceYearly, p.CurrencyCode, p.YearlyDiscountType, p.YearlyDiscountValue,
        p.MaxBusinesses, p.MaxUsers, p.MaxDevices, p.TrialDays,
        p.DisplayOrder, p.IsActive, p.IsPublic, p.IsPopular,
        p.Features.Where(f => f.Enabled).Select(f => f.FeatureKey).OrderBy(k => k).ToList(),
        p.SmsIncludedMonthly, p.SmsRatePerSms,
        p.PriceQuarterly, p.PriceHalfYearly,
        p.MaxBranches, p.MaxCounters, p.MaxWarehouses,
        p.PriceDesktopLifetime, p.PriceDesktopCloudYearly, p.PriceDesktopLifetimeList, p.DesktopDevices,
        p.PriceMobileLifetime, p.PriceMobileLifetimeList, p.MobileDevices,
        p.PriceComboLifetime, p.PriceComboLifetimeList,
        p.SubscriptionDesktopDevices, p.SubscriptionMobileDevices,
        p.BonusMonthsQuarterly, p.BonusMonthsHalfYearly, p.BonusMonthsYearly);
}
