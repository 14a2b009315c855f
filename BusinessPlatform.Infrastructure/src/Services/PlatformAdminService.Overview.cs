/*
 * Builds the admin dashboard's overview numbers from a set of aggregate queries run one after
 * another on the shared _db context. Subscriptions are first narrowed to real customers. They are
 * then grouped by status, so a status with an elapsed trial or billing period can be reported as
 * expired without changing the stored rows. Plan prices turn live paid rows into collected and
 * list-price MRR, and lifetime licences from LicenceMoney are added on top. Verified subscription
 * and desktop-licence payments are summed into revenue windows. Commissions, tenancy counts and
 * queue sizes are then packed positionally into one PlatformOverviewDto.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>The dashboard's at-a-glance numbers, built from cheap aggregates.</summary>
    public async Task<PlatformOverviewDto> GetOverviewAsync(CancellationToken ct = default)
    {
        // One captured instant drives every window below, so all counts compare against the same
        // moment.
        var now = DateTimeOffset.UtcNow;
        var monthStart = PlatformClock.MonthStart(now).ToUniversalTime();
        // A rolling 30-day window, unlike monthStart, which is the calendar month.
        var last30 = now.AddDays(-30);
        // Trials whose end falls between now and seven days from now count as ending soon.
        var trialCutoff = now.AddDays(7);

        // Demos are showpieces, not customers: every headline number leaves them out.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        var day = PlatformClock.Today();
        // Today's midnight in PlatformClock.Offset, converted to UTC so it compares with the
        // stored UTC timestamps.
        var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), PlatformClock.Offset).ToUniversalTime();

        // Affiliates without a business of their own are not subscribers.
        var subscriptions = _db.Subscriptions.AsNoTracking()
            .Where(s => !demoOwners.Contains(s.OwnerUserId))
            .Where(s => !_db.Affiliates.Any(a => a.UserId == s.OwnerUserId
                        && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)));

        // A single round trip gives one row per status with conditional counts. A default
        // TrialEndUtc or CurrentPeriodEndUtc means no end is set, so that row counts as live
        // rather than ended.
        var subAgg = await subscriptions
            .GroupBy(s => s.Status)
            .Select(g => new
            {
                Status = g.Key,
                Count = g.Count(),
                NewSignups = g.Count(s => s.CreatedAtUtc >= last30),
                Today = g.Count(s => s.CreatedAtUtc >= dayStart),
                TrialEnding = g.Count(s => s.TrialEndUtc != default && s.TrialEndUtc >= now && s.TrialEndUtc <= trialCutoff),
                TrialLive = g.Count(s => s.TrialEndUtc == default || s.TrialEndUtc >= now),
                TrialEnded = g.Count(s => s.TrialEndUtc != default && s.TrialEndUtc < now),
                PaidLive = g.Count(s => s.CurrentPeriodEndUtc == default || s.CurrentPeriodEndUtc >= now),
                PaidLapsed = g.Count(s => s.CurrentPeriodEndUtc != default && s.CurrentPeriodEndUtc < now),
            })
            .ToListAsync(ct);

        // Returns the stored count for a status, or 0 when no subscription has that status and so
        // no group row exists.
        int Count(SubscriptionStatus s) => subAgg.FirstOrDefault(x => x.Status == s)?.Count ?? 0;
        // Trialing rows are split by whether the trial end has passed; the ended part is later
        // reported as expired.
        var trialLive = subAgg.FirstOrDefault(x => x.Status == SubscriptionStatus.Trialing)?.TrialLive ?? 0;
        var trialEnded = subAgg.FirstOrDefault(x => x.Status == SubscriptionStatus.Trialing)?.TrialEnded ?? 0;
        // Active rows are split the same way on the current period end.
        var paidLive = subAgg.FirstOrDefault(x => x.Status == SubscriptionStatus.Active)?.PaidLive ?? 0;
        var paidLapsed = subAgg.FirstOrDefault(x => x.Status == SubscriptionStatus.Active)?.PaidLapsed ?? 0;
        // The total covers every status, cancelled and suspended included.
        var total = subAgg.Sum(x => x.Count);
        var newSignups = subAgg.Sum(x => x.NewSignups);
        var today = subAgg.Sum(x => x.Today);
        // Only rows still in Trialing status can be ending soon.
        var trialEnding = subAgg.FirstOrDefault(x => x.Status == SubscriptionStatus.Trialing)?.TrialEnding ?? 0;

        // Lifetime licences add their own recurring share next to the subscriptions.
        var recurring = await LicenceMoney.RecurringAsync(_db, now, ct);
        // Owners holding a lifetime licence, used to pick out their zero-MRR active subscriptions.
        var lifetimeOwners = recurring.OwnerIds;

        // Live active rows with no MRR whose owner holds a lifetime licence.
        var lifetimeTrial = lifetimeOwners.Count == 0 ? 0 : await subscriptions
            .CountAsync(s => s.Status == SubscriptionStatus.Active
                             && (s.CurrentPeriodEndUtc == default || s.CurrentPeriodEndUtc >= now)
                             && s.MrrAmount == 0 && lifetimeOwners.Contains(s.OwnerUserId), ct);

        // Live paid subscriptions per plan and billing cycle; lifetime holders are counted above.
        var paidRows = await subscriptions
            .Where(s => s.Status == SubscriptionStatus.Active
                        && (s.CurrentPeriodEndUtc == default || s.CurrentPeriodEndUtc >= now))
            .Where(s => !(s.MrrAmount == 0 && lifetimeOwners.Contains(s.OwnerUserId)))
            .GroupBy(s => new { s.PlanId, s.BillingCycle })
            .Select(g => new
            {
                g.Key.PlanId,
                g.Key.BillingCycle,
                Count = g.Count(),
                Mrr = g.Sum(s => s.MrrAmount),
            })
            .ToListAsync(ct);

        var plans = await _db.Plans.AsNoTracking()
            .Select(p => new
            {
                p.Id, p.Code, p.Name, p.PriceMonthly, p.PriceQuarterly, p.PriceHalfYearly,
                p.PriceYearly, p.BonusMonthsQuarterly, p.BonusMonthsHalfYearly, p.BonusMonthsYearly,
                p.CurrencyCode, p.DisplayOrder,
            }).ToListAsync(ct);
        // ToDictionary throws if two plans share an Id.
        var planById = plans.ToDictionary(p => p.Id);

        // Monthly and any unlisted cycle count as one month.
        static int CycleMonths(BillingCycle c) => c switch
        {
            BillingCycle.Quarterly => 3,
            BillingCycle.HalfYearly => 6,
            BillingCycle.Yearly => 12,
            _ => 1,
        };

        // List-price MRR: the cycle's price spread over the months it buys,
        // bonus months included; a plan that is gone keeps its stored amount.
        decimal GrossMrr(Guid planId, BillingCycle cycle, int count, decimal stored)
        {
            // A plan missing from Plans falls back to the subscription rows' stored MRR sum.
            if (!planById.TryGetValue(planId, out var plan)) return stored;
            var price = cycle switch
            {
                BillingCycle.Quarterly => plan.PriceQuarterly,
                BillingCycle.HalfYearly => plan.PriceHalfYearly,
                BillingCycle.Yearly => plan.PriceYearly,
                _ => plan.PriceMonthly,
            };
            // Bonus months extend the period the price buys, which lowers the monthly figure.
            var bonus = cycle switch
            {
                BillingCycle.Quarterly => plan.BonusMonthsQuarterly,
                BillingCycle.HalfYearly => plan.BonusMonthsHalfYearly,
                BillingCycle.Yearly => plan.BonusMonthsYearly,
                _ => 0,
            };
            // For example, a yearly price of 12000 with 2 bonus months over 3 subscriptions gives
            // 12000 / 14 * 3 ≈ 2571.43.
            return price / (CycleMonths(cycle) + bonus) * count;
        }

        // Billing cycles are merged into one row per plan. A plan that no longer exists shows its
        // Guid as the code and "Plan" as the name.
        var distributionMrr = paidRows
            .Where(a => PlanMrr.IsPaid(a.Mrr, a.BillingCycle))
            .GroupBy(a => a.PlanId)
            .Select(g => new PlanDistributionDto(
                g.Key,
                planById.TryGetValue(g.Key, out var p) ? p.Code : g.Key.ToString(),
                planById.TryGetValue(g.Key, out var p2) ? p2.Name : "Plan",
                g.Sum(a => a.Count),
                Math.Round(g.Sum(a => a.Mrr), 2)))
            .ToList();
        // Sorted so the highest-earning plan comes first.
        distributionMrr = distributionMrr.OrderByDescending(d => d.Mrr).ToList();
        // Sums the already rounded per-plan values, so it matches the rows shown.
        var subscriptionsMrr = Math.Round(distributionMrr.Sum(d => d.Mrr), 2);
        // Uses the same IsPaid filter as the distribution, so gross and collected MRR cover the
        // same rows.
        var grossMrr = Math.Round(paidRows
            .Where(a => PlanMrr.IsPaid(a.Mrr, a.BillingCycle))
            .Sum(a => GrossMrr(a.PlanId, a.BillingCycle, a.Count, a.Mrr)), 2);

        // Lifetime licences show as one extra plan row and add to both MRR figures.
        if (recurring.Licences > 0)
        {
            // Guid.Empty marks the synthetic lifetime row, which has no plan.
            distributionMrr.Add(new PlanDistributionDto(Guid.Empty, "lifetime", "Lifetime", recurring.Licences, recurring.Mrr));
            // The sort is redone because the lifetime row may outrank existing plans.
            distributionMrr = distributionMrr.OrderByDescending(d => d.Mrr).ToList();
            subscriptionsMrr = Math.Round(subscriptionsMrr + recurring.Mrr, 2);
            grossMrr = Math.Round(grossMrr + recurring.GrossMrr, 2);
        }

        // Verified subscription payments, bucketed by review date.
        var collected = await _db.SubscriptionPayments.AsNoTracking()
            .GroupBy(_ => 1).Select(g => new
            {
                All = g.Sum(p => p.Status == PaymentVerificationStatus.Verified ? p.Amount : 0m),
                Month = g.Sum(p => p.Status == PaymentVerificationStatus.Verified && p.ReviewedAtUtc >= monthStart ? p.Amount : 0m),
                Last30 = g.Sum(p => p.Status == PaymentVerificationStatus.Verified && p.ReviewedAtUtc >= last30 ? p.Amount : 0m),
                Today = g.Sum(p => p.Status == PaymentVerificationStatus.Verified && p.ReviewedAtUtc >= dayStart ? p.Amount : 0m),
                Discounts30 = g.Sum(p => p.Status == PaymentVerificationStatus.Verified && p.ReviewedAtUtc >= last30 ? p.DiscountAmount : 0m),
                DiscountsAll = g.Sum(p => p.Status == PaymentVerificationStatus.Verified ? p.DiscountAmount : 0m),
                Pending = g.Count(p => p.Status == PaymentVerificationStatus.Submitted),
                LastVerifiedAtUtc = g.Max(p => p.Status == PaymentVerificationStatus.Verified ? p.ReviewedAtUtc : null),
            }).SingleOrDefaultAsync(ct);

        // Verified desktop licence payments count into the platform's revenue.
        var desk = await LicenceMoney.Verified(_db)
            .GroupBy(_ => 1).Select(g => new
            {
                All = g.Sum(p => p.Amount),
                Month = g.Sum(p => p.At >= monthStart ? p.Amount : 0m),
                Last30 = g.Sum(p => p.At >= last30 ? p.Amount : 0m),
                Today = g.Sum(p => p.At >= dayStart ? p.Amount : 0m),
                Discounts30 = g.Sum(p => p.At >= last30 ? p.Discount : 0m),
                DiscountsAll = g.Sum(p => p.Discount),
                Last = g.Max(p => (DateTimeOffset?)p.At),
            }).SingleOrDefaultAsync(ct);

        // Grouping by a constant yields no group when there are no rows, so either aggregate may
        // be null and counts as zero.
        var collectedAll = (collected?.All ?? 0m) + (desk?.All ?? 0m);
        var collectedMonth = (collected?.Month ?? 0m) + (desk?.Month ?? 0m);
        var collectedLast30 = (collected?.Last30 ?? 0m) + (desk?.Last30 ?? 0m);
        // Only subscription payments are counted here; desktop submissions are counted separately
        // in pendingDesktop.
        var pendingPayments = collected?.Pending ?? 0;
        // Max over nullable values skips nulls and stays null only when neither source has a
        // verified payment.
        var lastVerifiedAtUtc = new[] { collected?.LastVerifiedAtUtc, desk?.Last }.Max();

        // Affiliate commissions on payments that are still pending.
        var awaiting = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => (c.SubscriptionPaymentId != null || c.DesktopLicensePaymentId != null)
                && c.Status == CommissionStatus.Accrued)
            .GroupBy(_ => 1).Select(g => new
            {
                All = g.Sum(c => c.Amount),
                Last30 = g.Sum(c => c.CreatedAtUtc >= last30 ? c.Amount : 0m),
            }).SingleOrDefaultAsync(ct);

        // Tenancy health.
        var teams = await _db.Businesses.IgnoreQueryFilters()
            .CountAsync(b => !b.IsDeleted && !demoOwners.Contains(b.OwnerUserId), ct);
        // Distinct over user and flag counts each active person once, even when they belong to
        // several businesses. IgnoreQueryFilters brings in rows that any global filter would hide.
        var seats = await _db.BusinessMembers.IgnoreQueryFilters()
            .Select(m => new { m.AegisUserId, m.IsActive })
            .Where(m => m.IsActive && !demoOwners.Contains(m.AegisUserId))
            .Distinct().CountAsync(ct);

        // The two manual-payment queues an operator works through.
        var pendingSms = await _db.SmsTopUpOrders.AsNoTracking().IgnoreQueryFilters()
            .CountAsync(o => o.Status == PaymentVerificationStatus.Submitted, ct);
        // Both queues ignore query filters, so they count submissions across every tenant.
        var pendingDesktop = await _db.DesktopLicensePayments.AsNoTracking().IgnoreQueryFilters()
            .CountAsync(p => p.Status == PaymentVerificationStatus.Submitted, ct);

        // Outreach volume over the last week.
        var weekAgo = now.AddDays(-7);
        // Counts messages created in the last seven days that are now marked sent.
        var outreachSent7d = await _db.OutreachMessages.AsNoTracking()
            .CountAsync(m => m.Status == OutreachStatus.Sent && m.CreatedAtUtc >= weekAgo, ct);

        // The display currency is the first plan's, by display order.
        var currencyCode = plans
            .OrderBy(p => p.DisplayOrder).Select(p => p.CurrencyCode)
            .FirstOrDefault() ?? "BDT";

        // The stored statuses are re-expressed by effect. Trialing and Active rows whose end has
        // passed move into Expired and merge with rows already Expired. For example, Trialing 10
        // (7 live, 3 ended) plus Expired 5 gives Trialing 7 and Expired 8. Zero buckets are
        // dropped.
        var statusDistribution = subAgg
            .SelectMany(x => x.Status switch
            {
                SubscriptionStatus.Trialing => new (SubscriptionStatus, int)[]
                {
                    (SubscriptionStatus.Trialing, x.TrialLive),
                    (SubscriptionStatus.Expired, x.TrialEnded),
                },
                SubscriptionStatus.Active => new (SubscriptionStatus, int)[]
                {
                    (SubscriptionStatus.Active, x.PaidLive),
                    (SubscriptionStatus.Expired, x.PaidLapsed),
                },
                _ => new (SubscriptionStatus, int)[] { (x.Status, x.Count) },
            })
            .Where(x => x.Item2 > 0)
            .GroupBy(x => x.Item1)
            .Select(g => new StatusDistributionDto(g.Key, g.Sum(x => x.Item2)))
            .OrderByDescending(x => x.Count)
            .ToList();

        // The first page of eight from the shared listing method, with an empty filter.
        var recent = await ListSubscriptionsAsync(
            new AdminSubscriptionFilter(null, null, null, false),
            new PageRequest(1, 8), ct);

        // Share of subscribers that ever had a verified payment.
        var paidEver = await subscriptions
            .CountAsync(s => _db.SubscriptionPayments.Any(p => p.SubscriptionId == s.Id && p.Status == PaymentVerificationStatus.Verified), ct);
        // Guards against division by zero. For example, 37 paid out of 120 gives 3700 / 120 =
        // 30.833, rounded to 30.8.
        var paidConversion = total == 0 ? 0m : Math.Round((decimal)paidEver * 100 / total, 1);

        // Arguments are positional, so their order must match the record's constructor. The
        // expired figure combines stored PastDue and Expired with the lapsed trial and paid parts.
        // Annual revenue is monthly MRR times 12. The gross-minus-collected gap is floored at
        // zero. Net 30-day revenue subtracts commissions still accrued.
        return new PlatformOverviewDto(
            total,
            paidLive,
            trialLive,
            Count(SubscriptionStatus.PendingPayment),
            Count(SubscriptionStatus.Suspended),
            Count(SubscriptionStatus.PastDue) + Count(SubscriptionStatus.Expired) + trialEnded + paidLapsed,
            Count(SubscriptionStatus.Cancelled),
            teams,
            seats,
            pendingPayments,
            newSignups,
            trialEnding,
            subscriptionsMrr,
            Math.Round(subscriptionsMrr * 12, 2),
            currencyCode,
            grossMrr,
            Math.Round(Math.Max(0m, grossMrr - subscriptionsMrr), 2),
            collectedMonth,
            collectedLast30,
            collectedAll,
            lastVerifiedAtUtc,
            Math.Round((collected?.Discounts30 ?? 0m) + (desk?.Discounts30 ?? 0m), 2),
            Math.Round((collected?.DiscountsAll ?? 0m) + (desk?.DiscountsAll ?? 0m), 2),
            Math.Round(awaiting?.Last30 ?? 0m, 2),
            Math.Round(awaiting?.All ?? 0m, 2),
            Math.Round(collectedLast30 - (awaiting?.Last30 ?? 0m), 2),
            paidConversion,
            distributionMrr,
            statusDistribution,
            recent.Items,
            today,
            (collected?.Today ?? 0m) + (desk?.Today ?? 0m),
            pendingSms,
            pendingDesktop,
            outreachSent7d,
            Math.Round(desk?.Last30 ?? 0m, 2),
            Math.Round(desk?.All ?? 0m, 2),
            recurring.Licences,
            recurring.Mrr,
            lifetimeTrial);
    }
}
