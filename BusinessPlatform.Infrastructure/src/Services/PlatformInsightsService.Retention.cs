/*
 * Builds a retention report over the platform's own subscription billing. Verified payments are
 * joined to non-demo subscriptions, leaving out affiliates who own no business, then grouped per
 * subscription and kept when the first payment falls inside the window. Each kept account is
 * tagged lapsed, renewing or first-payment from the live subscription status and its payment
 * count. The tags feed monthly cohorts, overall and monthly-billing totals, and a ranked lapsed
 * list that goes to ListLapsedAccountsAsync.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    public async Task<PlatformRetentionDto> GetRetentionAsync(int months, CancellationToken ct)
    {
        // Out-of-range windows fall back to 12, so months = 2 or 30 both become 12.
        months = months < 3 || months > 24 ? 12 : months;
        var now = DateTimeOffset.UtcNow;
        var monthStart = PlatformClock.MonthStart(now);
        // The current month is the last month of the window, so a 12-month window starting from
        // June begins with the previous July.
        var firstMonth = monthStart.AddMonths(-(months - 1));
        var since = firstMonth.ToUniversalTime();

        // The platform's own billing: non-demo accounts, excluding affiliates that run no business.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        var subs = _db.Subscriptions.AsNoTracking().Where(s => !demoOwners.Contains(s.OwnerUserId))
            .Where(s => !_db.Affiliates.Any(a => a.UserId == s.OwnerUserId
                                                 && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)));
        var reviewed = _db.SubscriptionPayments.AsNoTracking().Where(p => p.Status == PaymentVerificationStatus.Verified);

        // A payment is dated by its review time, or by its submission time when no review time is
        // set.
        var collected = await reviewed
            .Join(subs, p => p.SubscriptionId, s => s.Id,
                (p, s) => new
                {
                    p.SubscriptionId,
                    At = p.ReviewedAtUtc ?? p.SubmittedAtUtc,
                    p.Amount,
                    p.BillingCycle,
                    p.PlanId
                })
            .ToListAsync(ct);

        // Payments counts every verified payment of the subscription, including ones before the
        // window. Only the first payment's date decides inclusion, so accounts that first paid
        // before since are dropped entirely.
        var paying = collected.GroupBy(p => p.SubscriptionId)
            .Select(g => new
            {
                SubscriptionId = g.Key,
                Payments = g.Count(),
                First = g.OrderBy(p => p.At).First()
            })
            .Where(a => a.First.At >= since)
            .ToList();

        // Current standing from the live subscription.
        var subIds = paying.Select(a => a.SubscriptionId).ToList();
        // The query reuses subs, so the demo and affiliate filters apply again here.
        var standing = await subs.Where(s => subIds.Contains(s.Id))
            .Select(s => new
            {
                s.Id,
                s.OwnerUserId,
                s.Status,
                s.CurrentPeriodEndUtc,
                s.CancelledAtUtc,
                s.SuspendedAtUtc
            })
            .ToDictionaryAsync(s => s.Id, ct);

        var rows = paying.Select(a =>
            {
                // When no live row is found, s stays null and the account cannot be tagged lapsed.
                standing.TryGetValue(a.SubscriptionId, out var s);
                var outOfStanding = s is not null && (s.Status == SubscriptionStatus.Cancelled ||
                                                      s.Status == SubscriptionStatus.Expired ||
                                                      s.Status == SubscriptionStatus.Suspended);
                // Lapsed status overrides the payment count: three payments on a cancelled
                // subscription give 'L'. Otherwise two or more payments give 'R' and one gives
                // 'F'. Ended takes the timestamp that matches the status.
                return new
                {
                    Account = a,
                    OwnerUserId = s?.OwnerUserId ?? Guid.Empty,
                    Kind = outOfStanding ? 'L' : a.Payments > 1 ? 'R' : 'F',
                    Ended = outOfStanding
                        ? s!.Status == SubscriptionStatus.Cancelled ? s.CancelledAtUtc
                        : s.Status == SubscriptionStatus.Expired ? s.CurrentPeriodEndUtc
                        : s.SuspendedAtUtc
                        : (DateTimeOffset?)null,
                    Month = (a.First.At.Year, a.First.At.Month)
                };
            })
            .ToList();

        // Monthly retention cohorts by the month of the first approved payment.
        var retention = new List<RetentionCohortDto>(months);
        for (var i = 0; i < months; i++)
        {
            var m = firstMonth.AddMonths(i);
            // Months with no accounts still produce a cohort with zero counts.
            var cohort = rows.Where(r => r.Month.Year == m.Year && r.Month.Month == m.Month).ToList();
            // The revenue figure sums only each account's first payment, not its renewals.
            retention.Add(new RetentionCohortDto(
                m.Year, m.Month,
                cohort.Count,
                cohort.Count(r => r.Kind == 'R'),
                cohort.Count(r => r.Kind == 'L'),
                cohort.Count(r => r.Kind == 'F'),
                Round(cohort.Sum(r => r.Account.First.Amount))));
        }

        // The billing cycle is read from the first payment, not from later ones.
        var monthlyPay = rows.Where(r => r.Account.First.BillingCycle == BillingCycle.Monthly).ToList();
        var monthlyRetained = monthlyPay.Count(r => r.Kind == 'R');
        var monthlyLapsed = monthlyPay.Count(r => r.Kind == 'L');
        var retained = rows.Count(r => r.Kind == 'R');
        var lapsedCount = rows.Count(r => r.Kind == 'L');

        // Accounts currently out of standing, most recently ended first.
        var lapsedRank = rows.Where(r => r.Kind == 'L')
            .OrderByDescending(r => r.Ended.HasValue)
            .ThenByDescending(r => r.Ended)
            .Take(50)
            .ToList();
        // Accounts that have an Ended date come before those without one, newest first, and the
        // list is capped at 50.
        var lapsed = await ListLapsedAccountsAsync(
            lapsedRank.Select(r => (r.OwnerUserId, r.Account.First.PlanId, r.Account.First.BillingCycle,
                r.Account.First.Amount, r.Account.First.At, r.Ended)).ToList(),
            ct);

        return new PlatformRetentionDto(
            await CurrencyAsync(ct),
            months,
            rows.Count,
            retained,
            lapsedCount,
            rows.Count(r => r.Kind == 'F'),
            RenewalRate(retained, lapsedCount),
            monthlyPay.Count,
            monthlyRetained,
            monthlyLapsed,
            RenewalRate(monthlyRetained, monthlyLapsed),
            retention,
            lapsed);
    }
}
