/*
 * Builds the platform-wide subscription dashboards from EF Core queries over subscriptions, state
 * changes and purchase records. GetSummaryAsync counts subscriptions by status, totals MRR and
 * ARR, and aggregates gross purchase revenue. It then calls the private helpers one after another
 * for MRR history, a flat forecast, a renewal calendar, a billing-cycle breakdown and the largest
 * upcoming renewals. GetGrowthInsightsAsync reads the same subscription data to derive ARPU,
 * renewal exposure and monthly versus yearly revenue shares. Every money figure comes from
 * LicenceMoney.RecurringByPlanAsync, used as a lookup from plan id to a record carrying Mrr and
 * Arr.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Every query runs through the one injected DbContext with AsNoTracking, so the loaded rows are
/// read-only snapshots.
/// </summary>
public sealed class PlatformInsightsService(SubscriptionManagementDbContext db) : IPlatformInsightsService
{
    public async Task<PlatformBusinessSummaryDto> GetSummaryAsync(CancellationToken ct)
    {
        // Counts are grouped in the database, so a status with no subscriptions yields no row at
        // all.
        var byStatus = await db.Subscriptions.AsNoTracking()
        .GroupBy(s => s.Status)
        .Select(g => new { Status = g.Key, Count = g.Count() })
        .ToListAsync(ct);

        // Status and plan of every subscription are loaded into memory so MRR can be summed per
        // subscription from the per-plan lookup.
        var subs = await db.Subscriptions.AsNoTracking()
          .Select(s => new { s.Status, s.PlanId })
          .ToListAsync(ct);

        // Grouping on a constant folds all purchases into one group, so one query returns all five
        // aggregates. With no purchase rows there is no group, FirstOrDefaultAsync returns null,
        // and the ?? 0m fallbacks below turn each figure into zero. Year-to-date starts at 1
        // January UTC, while LastMonth and Last7 are rolling 30- and 7-day windows.
        var purchaseAgg = await db.PurchaseRecords.AsNoTracking()
        .GroupBy(_ => 1)
        .Select(g => new
        {
            Ytd = g.Where(r => r.OccurredAt >= new DateTimeOffset(new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc)))
                        .Sum(r => r.GrossAmount),
            LastMonth = g.Where(r => r.OccurredAt >= DateTimeOffset.UtcNow.AddDays(-30))
                               .Sum(r => r.GrossAmount),
            Last7 = g.Where(r => r.OccurredAt >= DateTimeOffset.UtcNow.AddDays(-7))
                           .Sum(r => r.GrossAmount),
            Last30Count = g.Count(r => r.OccurredAt >= DateTimeOffset.UtcNow.AddDays(-30)),
            AllTimeGross = g.Sum(r => r.GrossAmount)
        })
          .FirstOrDefaultAsync(ct);

        // Returns 0 for any status missing from the grouped counts.
        int Cnt(SubscriptionStatus s) => byStatus.FirstOrDefault(x => x.Status == s)?.Count ?? 0;

        var active = Cnt(SubscriptionStatus.Active);
        var trialing = Cnt(SubscriptionStatus.Trialing);
        var gracePeriod = Cnt(SubscriptionStatus.GracePeriod);
        var pastDue = Cnt(SubscriptionStatus.PastDue);
        var cancelled = Cnt(SubscriptionStatus.Cancelled);
        var expired = Cnt(SubscriptionStatus.Expired);

        var planPriceIds = subs.Select(s => s.PlanId).Distinct().ToList();
        // Plans with no entry in the returned lookup contribute nothing to MRR or ARR below.
        var mrrByPlan = await LicenceMoney.RecurringByPlanAsync(db, planPriceIds, ct);

        decimal mrr = 0m;
        decimal arr = 0m;
        // Active, Trialing and GracePeriod subscriptions count as revenue-bearing here. PastDue,
        // Cancelled and Expired ones add nothing.
        foreach (var s in subs.Where(x => x.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.GracePeriod))
        {
            if (!mrrByPlan.TryGetValue(s.PlanId, out var rec))
                continue;
            mrr += rec.Mrr;
            arr += rec.Arr;
        }

        // The helpers are awaited one at a time because they share the same DbContext, and EF Core
        // does not allow concurrent operations on one context.
        var mrrMovement = await LoadMrrMovementAsync(3, ct);
        var forecast = BuildMrrForecast(mrr, 12);
        var renewals = await LoadUpcomingRenewalCountsAsync(30, ct);
        var cycles = await LoadBillingCycleBreakdownAsync(ct);
        var topRenewals = await LoadTopRenewalExposuresAsync(8, ct);

        return new PlatformBusinessSummaryDto
        {
            Currency = "USD",
            Counts = new PlatformStatusCountsDto
            {
                Active = active,
                Trialing = trialing,
                GracePeriod = gracePeriod,
                PastDue = pastDue,
                Cancelled = cancelled,
                Expired = expired
            },
            Mrr = Math.Round(mrr, 2),
            Arr = Math.Round(arr, 2),
            GrossRevenueYtd = Math.Round(purchaseAgg?.Ytd ?? 0m, 2),
            GrossRevenueLast30d = Math.Round(purchaseAgg?.LastMonth ?? 0m, 2),
            GrossRevenueLast7d = Math.Round(purchaseAgg?.Last7 ?? 0m, 2),
            PurchasesLast30Count = purchaseAgg?.Last30Count ?? 0,
            AllTimeGrossRevenue = Math.Round(purchaseAgg?.AllTimeGross ?? 0m, 2),
            MrrMovement = mrrMovement,
            MrrForecast = forecast,
            RenewalHorizon = renewals,
            BillingCycles = cycles,
            TopRenewalExposures = topRenewals,
            GeneratedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Rebuilds MRR at the end of each of the last `months` calendar months by replaying status
    /// transitions. Each subscription is valued at its current plan's MRR for every month. For
    /// months = 3, start is the first day of the month two months back, and the labels cover that
    /// month, the next one and the current one.
    /// </summary>
    private async Task<List<MrrProjectionPointDto>> LoadMrrMovementAsync(int months, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // The current month's first day is moved back months - 1 months, so the current month is
        // the last point.
        var start = new DateTimeOffset(new DateTime(now.Year, now.Month, 1), TimeSpan.Zero).AddMonths(-(months - 1));
        var labels = new List<string>();
        for (var i = 0; i < months; i++)
            labels.Add(start.AddMonths(i).ToString("MM/yy"));

        // status at every transition so we can reconstruct historical MRR
        var allTransitions = await db.SubscriptionStateChanges.AsNoTracking()
       .OrderBy(t => t.OccurredAt)
       .Select(t => new { t.SubscriptionId, t.ToStatus, t.OccurredAt })
       .ToListAsync(ct);

        // Maps each subscription to its plan's MRR, or 0 when the plan has no entry in the lookup.
        var subs = await db.Subscriptions.AsNoTracking()
        .Select(s => new { s.Id, s.PlanId })
        .ToListAsync(ct);

        var planIds = subs.Select(s => s.PlanId).Distinct().ToList();
        var mrrByPlan = await LicenceMoney.RecurringByPlanAsync(db, planIds, ct);
        var subToPlanMrr = subs.ToDictionary(s => s.Id, s => mrrByPlan.TryGetValue(s.PlanId, out var rec) ? rec.Mrr : 0m);

        var points = new List<MrrProjectionPointDto>();
        for (var i = 0; i < months; i++)
        {
            // monthEnd is the first instant of the following month and is compared with <=, so a
            // transition at exactly that instant counts toward this month. For the current month
            // it lies in the future, so every recorded transition is included.
            var monthEnd = start.AddMonths(i + 1);
            // last known status per subscription <= monthEnd
            var statusAtMonth = new Dictionary<Guid, (SubscriptionStatus Status, DateTimeOffset At)>();
            foreach (var t in allTransitions.Where(x => x.OccurredAt <= monthEnd))
            {
                // Transitions are already sorted by OccurredAt, so the >= check keeps the latest
                // one. On equal timestamps the one later in the list wins.
                if (!statusAtMonth.TryGetValue(t.SubscriptionId, out var prev) || t.OccurredAt >= prev.At)
                    statusAtMonth[t.SubscriptionId] = (t.ToStatus, t.OccurredAt);
            }
            decimal sum = 0m;
            foreach (var (subId, mrrAmt) in subToPlanMrr)
            {
                // A subscription with no transition by monthEnd is treated as not yet existing and
                // adds nothing.
                if (!statusAtMonth.TryGetValue(subId, out var last)) continue;
                if (last.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.GracePeriod)
                    sum += mrrAmt;
            }
            points.Add(new MrrProjectionPointDto { Label = labels[i], Mrr = Math.Round(sum, 2) });
        }
        return points;
    }

    /// <summary>
    /// Projects a flat forecast: each of the monthsAhead points repeats the current MRR. Labels
    /// start at next month, so monthsAhead = 12 covers the next twelve months.
    /// </summary>
    private List<MrrProjectionPointDto> BuildMrrForecast(decimal currentMrr, int monthsAhead)
    {
        var now = DateTimeOffset.UtcNow;
        var start = new DateTimeOffset(new DateTime(now.Year, now.Month, 1), TimeSpan.Zero);
        return Enumerable.Range(0, monthsAhead)
        .Select(i => new MrrProjectionPointDto
        {
            Label = start.AddMonths(i + 1).ToString("MM/yy"),
            Mrr = Math.Round(currentMrr, 2)
        })
        .ToList();
    }

    /// <summary>
    /// Counts Active subscriptions whose period ends between now and `days` days ahead, bucketed by
    /// UTC calendar day. Days without renewals produce no bucket, so the list can have gaps.
    /// </summary>
    private async Task<List<RenewalCountBucketDto>> LoadUpcomingRenewalCountsAsync(int days, CancellationToken ct)
    {
        var horizon = DateTimeOffset.UtcNow.AddDays(days);
        var now = DateTimeOffset.UtcNow;
        var raw = await db.Subscriptions.AsNoTracking()
        .Where(s => s.Status == SubscriptionStatus.Active
          && s.CurrentPeriodEndUtc >= now && s.CurrentPeriodEndUtc <= horizon)
        .GroupBy(s => new DateTimeOffset(s.CurrentPeriodEndUtc.Year, s.CurrentPeriodEndUtc.Month, s.CurrentPeriodEndUtc.Day, 0, 0, 0, TimeSpan.Zero))
        .Select(g => new { Day = g.Key, Count = g.Count() })
        .OrderBy(x => x.Day)
        .ToListAsync(ct);

        return raw.Select(x => new RenewalCountBucketDto
            { Label = x.Day.ToString("MM/dd"), Count = x.Count }).ToList();
    }

    /// <summary>
    /// Groups Active subscriptions by billing cycle and totals their plan MRR and ARR, largest ARR
    /// first.
    /// </summary>
    private async Task<List<BillingCycleBreakdownDto>> LoadBillingCycleBreakdownAsync(CancellationToken ct)
    {
        // The null filter on BillingCycle here is what lets the grouping below read
        // BillingCycle!.Value.
        var activeSubs = await db.Subscriptions.AsNoTracking()
       .Where(s => s.Status == SubscriptionStatus.Active && s.BillingCycle != null)
       .Select(s => new { s.Id, s.PlanId, s.BillingCycle })
       .ToListAsync(ct);

        var planIds = activeSubs.Select(s => s.PlanId).Distinct().ToList();
        var mrrByPlan = await LicenceMoney.RecurringByPlanAsync(db, planIds, ct);

        // Subscriptions whose plan has no money entry are dropped, so SubscriberCount counts only
        // priced subscriptions.
        var buckets = activeSubs
          .Where(s => mrrByPlan.ContainsKey(s.PlanId))
          .Select(s =>
          {
              var rec = mrrByPlan[s.PlanId];
              return new { s.BillingCycle, rec.Mrr, rec.Arr };
          })
          .GroupBy(x => x.BillingCycle!.Value)
          .Select(g => new BillingCycleBreakdownDto
          {
              BillingCycle = g.Key,
              SubscriberCount = g.Count(),
              TotalMrr = Math.Round(g.Sum(x => x.Mrr), 2),
              TotalArr = Math.Round(g.Sum(x => x.Arr), 2)
          })
          .OrderByDescending(b => b.TotalArr)
          .ToList();

        return buckets;
    }

    /// <summary>
    /// Lists up to `take` Active subscriptions renewing within the next 60 days, ranked by their
    /// plan's ARR.
    /// </summary>
    private async Task<List<UpcomingRenewalExposureDto>> LoadTopRenewalExposuresAsync(int take, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var horizon = now.AddDays(60);
        var rows = await db.Subscriptions.AsNoTracking()
        .Where(s => s.Status == SubscriptionStatus.Active && s.CurrentPeriodEndUtc >= now && s.CurrentPeriodEndUtc <= horizon)
        .OrderByDescending(s => s.PlanId)
        .Select(s => new
        {
            s.Id,
            s.UserId,
            s.OrganizationId,
            s.PlanId,
            s.BillingCycle,
            s.CurrentPeriodEndUtc
        })
        .ToListAsync(ct);

        // With no rows, the method returns before the plan lookup is called.
        if (rows.Count == 0) return [];

        var planIds = rows.Select(r => r.PlanId).Distinct().ToList();
        var mrrByPlan = await LicenceMoney.RecurringByPlanAsync(db, planIds, ct);

        // Rows whose plan is missing from the lookup get Mrr 0 and are removed by the Mrr > 0
        // filter. The final order comes from the descending Arr sort, applied after that filter
        // and before Take.
        return rows
            .Select(r =>
            {
                var found = mrrByPlan.TryGetValue(r.PlanId, out var rec);
                return new { Row = r, Mrr = found ? rec.Mrr : 0m, Arr = found ? rec.Arr : 0m };
            })
            .Where(x => x.Mrr > 0)
            .OrderByDescending(x => x.Arr)
            .Take(take)
            .Select(x => new UpcomingRenewalExposureDto
            {
                SubscriptionId = x.Row.Id,
                UserId = x.Row.UserId?.ToString(),
                OrganizationId = x.Row.OrganizationId?.ToString(),
                Mrr = Math.Round(x.Mrr, 2),
                Arr = Math.Round(x.Arr, 2),
                CurrentPeriodEndUtc = x.Row.CurrentPeriodEndUtc,
                BillingCycle = x.Row.BillingCycle
            })
            .ToList();
    }

    /// <summary>
    /// Unlike GetSummaryAsync, the revenue here counts Active and Trialing subscriptions only,
    /// leaving out GracePeriod.
    /// </summary>
    public async Task<PlatformGrowthDto> GetGrowthInsightsAsync(CancellationToken ct)
    {
        var byStatus = await db.Subscriptions.AsNoTracking()
        .GroupBy(s => s.Status)
        .Select(g => new { Status = g.Key, Count = g.Count() })
        .ToListAsync(ct);

        var subs = await db.Subscriptions.AsNoTracking()
          .Select(s => new { s.Status, s.PlanId, s.BillingCycle, s.CurrentPeriodEndUtc })
          .ToListAsync(ct);

        int Cnt(SubscriptionStatus s) => byStatus.FirstOrDefault(x => x.Status == s)?.Count ?? 0;

        var active = Cnt(SubscriptionStatus.Active);
        var trialing = Cnt(SubscriptionStatus.Trialing);
        var cancelled = Cnt(SubscriptionStatus.Cancelled);
        var grace = Cnt(SubscriptionStatus.GracePeriod);
        var pastDue = Cnt(SubscriptionStatus.PastDue);
        var expired = Cnt(SubscriptionStatus.Expired);

        var mrrByPlan = await LicenceMoney.RecurringByPlanAsync(db, subs.Select(s => s.PlanId).Distinct().ToList(), ct);

        decimal activeMrr = 0m;
        foreach (var s in subs.Where(x => x.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing))
        {
            if (mrrByPlan.TryGetValue(s.PlanId, out var rec))
                activeMrr += rec.Mrr;
        }

        var activeWithMoney = subs.Count(s => s.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing &&
                                              mrrByPlan.ContainsKey(s.PlanId));
        // ARPU divides MRR by the number of Active or Trialing subscriptions whose plan has money.
        // For example, 300 over 4 such subscriptions gives 75, and no such subscriptions gives 0.
        var arpu = activeWithMoney > 0 ? activeMrr / activeWithMoney : 0m;

        // There is no lower bound on the period end, so Active subscriptions whose period end has
        // already passed are counted too.
        var renewalCount = subs.Count(s => s.Status == SubscriptionStatus.Active &&
                                           s.CurrentPeriodEndUtc <= DateTimeOffset.UtcNow.AddDays(30));
        var atRenewalMrr = subs.Where(s => s.Status == SubscriptionStatus.Active &&
                                           s.CurrentPeriodEndUtc <= DateTimeOffset.UtcNow.AddDays(30))
          .Sum(s => mrrByPlan.GetValueOrDefault(s.PlanId)?.Mrr ?? 0m);

        // These counts span every status and only decide whether each share is computed.
        var monthly = subs.Count(s => s.BillingCycle == BillingCycle.Monthly);
        var yearly = subs.Count(s => s.BillingCycle == BillingCycle.Yearly);
        var monthlyMrr = monthly > 0
          ? subs.Where(s => s.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing && s.BillingCycle == BillingCycle.Monthly)
              .Sum(s => mrrByPlan.GetValueOrDefault(s.PlanId)?.Mrr ?? 0m)
          : 0m;
        // Yearly MRR is multiplied by 12 and later divided by annual MRR (activeMrr × 12). For
        // example, yearly plans worth 100 a month give 1200, and with activeMrr 300 the share is
        // 1200 / 3600 = 33.3%.
        var yearlyMrr = yearly > 0
          ? subs.Where(s => s.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing && s.BillingCycle == BillingCycle.Yearly)
              .Sum(s => mrrByPlan.GetValueOrDefault(s.PlanId)?.Mrr ?? 0m) * 12
          : 0m;

        // The Math.Max floors of 0.01 stop a division by zero when there is no active MRR. For
        // example, monthly MRR 200 over activeMrr 300 gives a MonthlyMrrShare of 66.7.
        return new PlatformGrowthDto
        {
            Currency = "USD",
            Counts = new PlatformStatusCountsDto
            {
                Active = active,
                Trialing = trialing,
                GracePeriod = grace,
                PastDue = pastDue,
                Cancelled = cancelled,
                Expired = expired
            },
            UpcomingRenewalsNext30Days = renewalCount,
            ActiveAnnualizedRevenue = Math.Round(activeMrr * 12, 2),
            RenewalAnnualizedRevenueNext30Days = Math.Round(atRenewalMrr * 12, 2),
            MonthlyArpu = Math.Round(arpu, 2),
            MonthlyMrrShare = monthly + yearly > 0 ? Math.Round((monthlyMrr / Math.Max(activeMrr, 0.01m)) * 100m, 1) : 0,
            YearlyMrrShare = monthly + yearly > 0 ? Math.Round((yearlyMrr / Math.Max(activeMrr * 12, 0.01m)) * 100m, 1) : 0,
            GeneratedAtUtc = DateTimeOffset.UtcNow
        };
    }
}
