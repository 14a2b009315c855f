/*
 * Computes the platform's growth snapshot from the shared database context. One filtered
 * subscription query is reused for the active, churned, cohort and trial figures, and verified
 * payments decide which subscriptions count as new or as having ever paid. Subscription figures
 * are then merged with lifetime licence money from LicenceMoney. Both feed a six-month MRR
 * projection and a 30-day revenue outlook, returned together in one PlatformGrowthDto.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private async Task<PlatformGrowthDto> LoadGrowthAsync(CancellationToken ct)
    {
        // Captured once so every query and window measures from the same instant; a period ending
        // exactly at now still counts as active.
        var now = DateTimeOffset.UtcNow;
        var last30 = now.AddDays(-30);
        var next30 = now.AddDays(30);
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // Real customers only: demo accounts and affiliates without a business of their own
        // never count as revenue or churn.
        var billsElsewhere = _db.Subscriptions.AsNoTracking()
            .Where(s => !demoOwners.Contains(s.OwnerUserId))
            .Where(s => !_db.Affiliates.Any(a => a.UserId == s.OwnerUserId
                                                 && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)));
        var verified = _db.SubscriptionPayments.AsNoTracking().Where(p => p.Status == PaymentVerificationStatus.Verified);

        // Active = activated and not yet lapsed.
        var activeRows = await billsElsewhere
            .Where(s => s.Status == SubscriptionStatus.Active
                        && (s.CurrentPeriodEndUtc == null || s.CurrentPeriodEndUtc >= now))
            .Select(s => new { s.Id, s.MrrAmount, s.BillingCycle, s.PeriodBonusMonths, s.CurrentPeriodEndUtc })
            .ToListAsync(ct);
        var mrr = activeRows.Sum(s => s.MrrAmount);

        // New paying = subscriptions whose first validated payment falls inside the last 30 days.
        var newSet = (await verified
                .GroupBy(p => p.SubscriptionId)
                .Where(g => g.Min(p => p.ReviewedAtUtc) >= last30)
                .Select(g => g.Key)
                .ToListAsync(ct))
            .ToHashSet();
        // Only subscriptions that are active now count as new paying, even if their first verified
        // payment is recent.
        var newPaying = activeRows.Where(s => newSet.Contains(s.Id)).ToList();

        // Churned = paid at least once and lapsed within the last 30 days.
        var churnedMrr = await billsElsewhere
            .Where(s => s.Status == SubscriptionStatus.Cancelled || s.Status == SubscriptionStatus.Suspended
                        || s.Status == SubscriptionStatus.Expired || s.Status == SubscriptionStatus.PastDue
                        || (s.Status == SubscriptionStatus.Active && s.CurrentPeriodEndUtc < now))
            .Where(s => verified.Any(p => p.SubscriptionId == s.Id))
            .Where(s => (s.CancelledAtUtc ?? s.SuspendedAtUtc ?? s.CurrentPeriodEndUtc) >= last30)
            .Select(s => s.MrrAmount)
            .ToListAsync(ct);
        // Churn is churned over active plus churned, e.g. 18 active and 2 churned gives 2 / 20 =
        // 0.1; with neither it is 0 instead of a division by zero.
        var churn = activeRows.Count + churnedMrr.Count == 0 ? 0m
            : (decimal)churnedMrr.Count / (activeRows.Count + churnedMrr.Count);
        var newPayingMrr30d = newPaying.Sum(s => s.MrrAmount);

        var lifetime = await LicenceMoney.RecurringAsync(_db, now, ct);
        // Lifetime licence holders may also hold an active zero-MRR subscription. Counting those
        // lets the account total below swap them for lifetime.Licences instead of counting them
        // twice. The query is skipped when there are no lifetime owners.
        var lifetimePaying = lifetime.OwnerIds.ToHashSet().Count == 0 ? 0
            : await billsElsewhere.CountAsync(s => s.Status == SubscriptionStatus.Active && s.MrrAmount == 0
                                                   && lifetime.OwnerIds.Contains(s.OwnerUserId)
                                                   && (s.CurrentPeriodEndUtc == null || s.CurrentPeriodEndUtc >= now), ct);

        // Subscription-only MRR is kept for the projection's decaying part before lifetime MRR is
        // added in.
        var subscriptionMrr = mrr;
        mrr += lifetime.Mrr;
        var activeAccounts = activeRows.Count - lifetimePaying + lifetime.Licences;
        // ARPA includes lifetime MRR, e.g. 1,000 over 40 accounts gives 25; it is 0 when there are
        // no accounts.
        var arpa = activeAccounts == 0 ? 0 : mrr / activeAccounts;
        var activeMonthlyCycle = activeRows.Where(s => s.BillingCycle == BillingCycle.Monthly).ToList();
        // Each monthly-cycle row's MRR is scaled by the months its period covers, bonus months
        // included.
        var monthlyCyclePerMonth = activeMonthlyCycle
            .Sum(s => s.MrrAmount * BillingCycles.CoveredMonths(s.BillingCycle, s.PeriodBonusMonths));

        // Conversion runs over a cohort created in [now-120d, now-30d): recent enough to speak
        // for now, old enough that every member has had time to pay.
        var cohortFrom = now.AddDays(-120);
        // Grouping by a constant folds the cohort into one row, so the total and paid counts come
        // from a single query; an empty cohort returns null and conversion becomes 0.
        var funnel = await billsElsewhere.Where(s => s.CreatedAtUtc >= cohortFrom && s.CreatedAtUtc < last30)
            .GroupBy(_ => 1)
            .Select(g => new { All = g.Count(), Paid = g.Count(s => verified.Any(p => p.SubscriptionId == s.Id)) })
            .SingleOrDefaultAsync(ct);
        var conversion = funnel is { All: > 0 } ? (decimal)funnel.Paid / funnel.All : 0m;

        var trialsEnding30d = await billsElsewhere.CountAsync(s => s.Status == SubscriptionStatus.Trialing
            && s.TrialEndUtc >= now && s.TrialEndUtc <= next30, ct);
        // For example, 10 trials ending, 0.25 conversion and 25 ARPA give 62.5 expected MRR.
        var expectedTrialMrr = trialsEnding30d * conversion * arpa;

        var upcoming = await LicenceMoney.UpcomingAsync(_db, now, ct);
        var projection = new List<MrrProjectionPointDto>();
        var monthStart = PlatformClock.MonthStart(now);
        var retention = 1 - churn;
        var organic = subscriptionMrr;
        var lifetimeMrr = lifetime.Mrr;
        for (var m = 1; m <= 6; m++)
        {
            // Each month keeps organic MRR at the retention rate and adds the last 30 days' new
            // MRR, e.g. 1,000 at 0.1 churn plus 50 gives 950; the result never drops below zero.
            organic = Math.Max(0m, organic * retention + newPayingMrr30d);
            // Lifetime MRR never decays and grows by the recent new lifetime MRR each month.
            lifetimeMrr += lifetime.NewMrr30d;
            // Points start at the month after the current one.
            var projectedMonth = monthStart.AddMonths(m);
            projection.Add(new MrrProjectionPointDto(projectedMonth.Year, projectedMonth.Month, Round(organic + lifetimeMrr)));
        }

        var currency = await CurrencyAsync(ct);
        // Net new MRR is new subscription plus new lifetime MRR minus churned MRR. The 30-day
        // outlook applies retention to monthly-cycle renewals and cloud dues, then adds expected
        // trial MRR and upcoming sales.
        return new PlatformGrowthDto(
            currency,
            Round(mrr),
            activeAccounts,
            Round(arpa),
            newPaying.Count + lifetime.NewLicences30d,
            Round(newPayingMrr30d + lifetime.NewMrr30d),
            churnedMrr.Count,
            Round(churnedMrr.Sum()),
            Math.Round(churn * 100, 1),
            Round(newPayingMrr30d + lifetime.NewMrr30d - churnedMrr.Sum()),
            activeMonthlyCycle.Count,
            Round(monthlyCyclePerMonth),
            trialsEnding30d,
            Math.Round(conversion * 100, 1),
            Round(expectedTrialMrr),
            Round((monthlyCyclePerMonth + upcoming.CloudDueAmount) * retention + expectedTrialMrr + upcoming.Sales30d),
            projection,
            upcoming.CloudDue,
            Round(upcoming.CloudDueAmount),
            Round(upcoming.Sales30d));
    }
}
