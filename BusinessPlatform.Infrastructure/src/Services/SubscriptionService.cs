// =============================================================================
// BusinessPlatform.Infrastructure/Services/SubscriptionService.cs
// Subscription lifecycle for the tenant-facing API:
//   - GetForOwner     — the account's subscription (plan + trial + period)
//   - EnsureTrial     — idempotent: gives a brand-new account the configured
//                       trial (default: top-tier plan, 7 days, 20 SMS) on first
//                       read. Safe to call on every page load.
//   - SelectPlan      — self-serve choice of billing term for the next renewal
//   - PreviewPlanChange — price a switch to a different plan BEFORE committing,
//                       via ProrationCalculator
//
// The tenant SMS allowance is delegated to ISmsCreditService:
//   - Trial   : grants the TRIAL allowance → the credit pool.
// =============================================================================
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;

public sealed class SubscriptionService(AppDbContext db,
    BusinessPlatform.Application.Messaging.ISmsCreditService sms,
    BusinessPlatform.Application.Subscriptions.IEntitlementService entitlements)
    : BusinessPlatform.Application.Subscriptions.ISubscriptionService
{
    private readonly AppDbContext _db = db;
    private readonly BusinessPlatform.Application.Messaging.ISmsCreditService _sms = sms;
    private readonly BusinessPlatform.Application.Subscriptions.IEntitlementService _entitlements = entitlements;

    public async Task<SubscriptionDto?> GetForOwnerAsync(Guid ownerUserId, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        return sub is null ? null : Map(sub);
    }

    public async Task<SubscriptionDto> EnsureTrialAsync(Guid ownerUserId, CancellationToken ct)
    {
        var existing = await _db.Subscriptions.Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        // Two concurrent first reads can both reach this point and both try to insert. Any
        // uniqueness is left to the database.
        if (existing is not null) return Map(existing);

        // New account: start on the top-tier plan's trial (real access, lets
        // them feel every feature before picking the plan they'll pay for).
        var trialPlan = await TopTierPlanAsync(ct)
            ?? throw new InvalidOperationException("No active plan is configured to base the trial on.");

        var now = DateTimeOffset.UtcNow;
        var sub = new Subscription
        {
            OwnerUserId = ownerUserId,
            PlanId = trialPlan.Id,
            BillingCycle = BillingCycle.Monthly,
            Status = SubscriptionStatus.Trialing,
            TrialStartUtc = now,
            TrialEndUtc = now.AddDays(trialPlan.TrialDays > 0 ? trialPlan.TrialDays : 7)
        };
        _db.Subscriptions.Add(sub);
        // The save happens before the grant, so sub.Id exists and can be passed as the grant's
        // source.
        await _db.SaveChangesAsync(ct);
        // The row was added without its Plan loaded, and Map reads the plan code and name from
        // this navigation.
        sub.Plan = trialPlan;

        // Trial allowance → the credit pool, valid until the trial ends.
        var trialSms = await ReadSettingAsync("sms.trial_credits", 20, ct);
        // A setting of 0 disables the trial grant. A missing, unparsable or negative setting falls
        // back to 20.
        if (trialSms > 0)
            await _sms.GrantPlanCreditsAsync(ownerUserId, trialSms,
                now, sub.TrialEndUtc!.Value, sub.Id, ct);

        // Entitlements are invalidated only on creation. An existing subscription returns above
        // without touching the cache.
        await _entitlements.InvalidateAsync(ownerUserId, ct);
        return Map(sub);
    }

    public async Task<Result<SubscriptionDto>> SelectPlanAsync(Guid ownerUserId, SelectPlanInput input, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");

        var plan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == input.PlanId && p.IsActive, ct);
        if (plan is null) return Error.NotFound("Selected plan not found or is not available.");
        // The cycle is validated against the chosen plan, yet only the cycle is stored below, and
        // sub.PlanId is left as it was.
        if (!BillingCycles.IsOffered(plan, input.BillingCycle))
            return Error.Validation($"The {plan.Name} plan is not sold on a {BillingCycles.Label(input.BillingCycle).ToLowerInvariant()} term.");

        // The cycle is the customer's payment cadence — switching it stages
        // their next renewal. The plan itself does NOT change here.
        sub.BillingCycle = input.BillingCycle;
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(sub));
    }

    /// <summary>
    /// Prices switching <paramref name="ownerUserId"/>'s subscription to
    /// <paramref name="planId"/>/<paramref name="cycle"/>. The math lives in
    /// <see cref="ProrationCalculator"/>, and this method never
    /// mutates the subscription.
    /// </summary>
    public async Task<Result<ProrationPreviewDto>> PreviewPlanChangeAsync(
        Guid ownerUserId, Guid planId, BillingCycle cycle, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        // This also returns not-found when the plan row is missing, because the calculator needs
        // the current plan's prices.
        if (sub?.Plan is null) return Error.NotFound("No subscription found for this account.");

        var newPlan = await _db.Plans.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == planId && p.IsActive, ct);
        if (newPlan is null) return Error.NotFound("Selected plan not found or is not available.");
        if (!BillingCycles.IsOffered(newPlan, cycle))
            return Error.Validation($"The {newPlan.Name} plan is not sold on a {BillingCycles.Label(cycle).ToLowerInvariant()} term.");

        // A subscription paid for more than one term ahead is not changed
        // self-serve - the support route has to decide how the days move.
        if (PlanChangeNeedsSupport(sub, newPlan, DateTimeOffset.UtcNow))
            return Error.Validation(PlanChangeSupportMessage);

        return Result.Success(
            ProrationCalculator.BuildPreview(sub, sub.Plan, newPlan, cycle, DateTimeOffset.UtcNow));
    }

    /// <summary>Shown to customers whose prepaid period makes a within-term
    /// change impossible to price. Kept in one place for the banner/modal.</summary>
    internal const string PlanChangeSupportMessage =
        "Your current plan is paid for more than one term ahead. " +
        "Contact support to change plan so none of those days are lost.";

    /// <summary>
    /// Same-plan renewals never need support, since Activate extends them from the current end.
    /// Only a switch to a different plan during a running Active term that holds more than one term
    /// is blocked.
    /// </summary>
    internal static bool PlanChangeNeedsSupport(Subscription sub, Plan newPlan, DateTimeOffset now) =>
        sub.PlanId != newPlan.Id
        && sub.Status == SubscriptionStatus.Active
        && sub.CurrentPeriodEndUtc is { } end && end > now
        && ProrationCalculator.HoldsMoreThanOneTerm(sub);

    /// <summary>
    /// Starts a paid period on <paramref name="plan"/>/<paramref name="cycle"/>.
    /// </summary>
    // `couponDiscount` is the flat coupon amount for this term.
    //   bonusMonths: null → derived from the plan and cycle; always clamped
    //     to 0–12.
    //   termMonths: when given, fixes the whole term length; months beyond
    //     the cycle are recorded as bonus months.
    // A renewal of the same plan while the current term is still running
    // starts where that term ends, so no paid days are lost.
    internal static void Activate(Subscription sub, Plan plan, BillingCycle cycle, DateTimeOffset now,
        decimal couponDiscount = 0, int? bonusMonths = null, int? termMonths = null)
    {
        // Bonus months are clamped to 0–12 whether they come from the caller or from the plan and
        // cycle, so a negative or oversized value can never stretch or shrink the term by more
        // than a year.
        var months = Math.Clamp(bonusMonths ?? BillingCycles.BonusMonths(plan, cycle), 0, 12);
        // A term continues only for the same plan, an Active status and a period end still in the
        // future. A trial, a lapsed term or a different plan starts fresh from now instead.
        var continuesCurrentTerm = sub.PlanId == plan.Id
            && sub.Status == SubscriptionStatus.Active
            && sub.CurrentPeriodEndUtc is { } end
            && end > now;
        var start = continuesCurrentTerm ? sub.CurrentPeriodEndUtc!.Value : now;

        sub.PlanId = plan.Id;
        sub.BillingCycle = cycle;
        sub.Status = SubscriptionStatus.Active;
        // When the term continues, the original start is kept, so the recorded period spans both
        // the old term and the newly paid one.
        sub.CurrentPeriodStartUtc = continuesCurrentTerm
            ? sub.CurrentPeriodStartUtc : now;
        // An explicit termMonths overrides the cycle and bonus calculation entirely. For example,
        // termMonths 14 on a 12-month cycle gives an end 14 months after start.
        sub.CurrentPeriodEndUtc = termMonths is { } m
            ? start.AddMonths(m)
            : BillingCycles.PeriodEnd(start, cycle, months);
        // This must mirror the branch above. With termMonths 14 on a 12-month cycle, 2 bonus
        // months are recorded, and a term shorter than the cycle records 0, never a negative
        // number.
        sub.PeriodBonusMonths = termMonths is { } th
            ? Math.Max(0, th - BillingCycles.Months(cycle))
            : months;
        sub.CancelledAtUtc = null;
        // MRR is computed from the clamped months even when termMonths sets the length, so the
        // bonus recorded above can differ from the bonus priced here.
        sub.MrrAmount = MonthlyValue(plan, cycle, couponDiscount, months);
    }

    /// <summary>
    /// Normalised monthly value of a billed period (for MRR).
    /// </summary>
    // `discount` is the FLAT-FEE coupon amount — not a percentage of the cycle.
    internal static decimal MonthlyValue(Plan plan, BillingCycle cycle, decimal discount, int bonusMonths = 0)
        => BillingCycles.MonthlyValue(plan, cycle, discount, bonusMonths);

    /// <summary>
    /// A paid period has started: credit the plan's monthly SMS allowance,
    /// multiplied by the months the period covers, to the owner's credit pool
    /// for that period. Does nothing without an allowance or a complete period.
    /// </summary>
    public async Task GrantPeriodSmsAsync(Guid subscriptionId, CancellationToken ct)
    {
        var s = await _db.Subscriptions.AsNoTracking().Where(x => x.Id == subscriptionId)
            .Select(x => new { x.OwnerUserId, x.BillingCycle, x.PeriodBonusMonths,
                               x.CurrentPeriodStartUtc, x.CurrentPeriodEndUtc,
                               Allowance = x.Plan!.SmsIncludedMonthly })
            .FirstOrDefaultAsync(ct);
        // A missing subscription, a zero allowance or a period without both ends grants nothing.
        // This covers trialing subscriptions, whose credit is granted in EnsureTrialAsync instead.
        if (s is null || s.Allowance <= 0 || s.CurrentPeriodStartUtc is null || s.CurrentPeriodEndUtc is null) return;
        // The grant scales with the covered months. For example, an allowance of 50 over a
        // 12-month cycle with 2 bonus months grants 700 if CoveredMonths adds them.
        var covered = BillingCycles.CoveredMonths(s.BillingCycle, s.PeriodBonusMonths);
        await _sms.GrantPlanCreditsAsync(s.OwnerUserId, s.Allowance * covered,
            s.CurrentPeriodStartUtc.Value, s.CurrentPeriodEndUtc.Value, subscriptionId, ct);
    }

    private async Task<int> ReadSettingAsync(string key, int fallback, CancellationToken ct)
    {
        // Settings live as string Values; these are integers — parse, else fall
        // back. (The Value column is `string`, not an int.)
        var s = await _db.PlatformSettings.AsNoTracking().Where(x => x.Key == key)
            .Select(x => x.Value).FirstOrDefaultAsync(ct);
        // Negative values are treated like unparsable ones and replaced by the fallback.
        return int.TryParse(s, out var n) && n >= 0 ? n : fallback;
    }

    /// <summary>
    /// The highest DisplayOrder among active plans is treated as the top tier. It returns null when
    /// no plan is active.
    /// </summary>
    private Task<Plan?> TopTierPlanAsync(CancellationToken ct) =>
        _db.Plans.Where(p => p.IsActive).OrderByDescending(p => p.DisplayOrder).FirstOrDefaultAsync(ct);

    /// <summary>
    /// A missing Plan maps to empty code and name strings rather than null.
    /// </summary>
    internal static SubscriptionDto Map(Subscription s) => new(
        s.Id, s.OwnerUserId, s.PlanId, s.Plan?.Code ?? "", s.Plan?.Name ?? "",
        s.BillingCycle, s.Status, s.TrialEndUtc, s.CurrentPeriodEndUtc, s.CancelledAtUtc);
}
