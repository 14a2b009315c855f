/*
 * Tests domain rules on plain objects: recording and replaying entity ids under an EntityIds
 * scope, purchase status recomputation, subscription access windows and billing-cycle arithmetic.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Subscriptions;

namespace BusinessPlatform.Tests.Domain;

public class DomainRulesTests
{
    [Fact]
    public void Ids_recorded_in_one_run_are_handed_out_again_in_a_replay()
    {
        // Ids handed out while the recorder's scope is open are kept per entity type, and the
        // replay scope later serves them back in order.
        var recorder = new RecordingEntityIdScope();
        Guid first, second;
        using (EntityIds.Begin(recorder))
        {
            first = new Coupon().Id;
            second = new Coupon().Id;
            // An explicit id gives the scoped one back, so it is not part of the recording.
            _ = new CouponRedemption { Id = Guid.NewGuid() };
        }

        Assert.True(first.CompareTo(second) < 0, "ids issued one after another sort in order");
        var snapshot = recorder.Snapshot();
        // Snapshot keys are type full names.
        Assert.False(snapshot.ContainsKey(typeof(CouponRedemption).FullName!));

        var replay = new ReplayEntityIdScope(snapshot);
        using (EntityIds.Begin(replay))
        {
            // This Coupon first takes the head of the queue, the recorded first id.
            var again = new Coupon();
            // Superseding a replayed id puts it back at the head of the queue.
            again.Id = Guid.NewGuid();
            Assert.Equal(first, new Coupon().Id);
            Assert.Equal(second, new Coupon().Id);
            Assert.False(replay.LeftUnused);
            // Once the recording is used up, a new id is issued.
            Assert.NotEqual(second, new Coupon().Id);
        }
    }

    [Theory]
    [InlineData(DocumentStatus.Confirmed, 0, 0, 950, DocumentStatus.Returned)]
    [InlineData(DocumentStatus.Confirmed, 0, 0, 100, DocumentStatus.PartiallyReturned)]
    [InlineData(DocumentStatus.Confirmed, 800, 200, 0, DocumentStatus.Paid)]
    [InlineData(DocumentStatus.Paid, 300, 0, 0, DocumentStatus.PartiallyPaid)]
    [InlineData(DocumentStatus.PartiallyPaid, 0, 0, 0, DocumentStatus.Confirmed)]
    [InlineData(DocumentStatus.Draft, 1000, 0, 0, DocumentStatus.Draft)]
    [InlineData(DocumentStatus.Cancelled, 0, 0, 1000, DocumentStatus.Cancelled)]
    public void Purchase_status_follows_returns_then_payments(
        DocumentStatus from, decimal paid, decimal returnSettled, decimal returned, DocumentStatus expected)
    {
        // Freight is 50 of the 1,000 grand total, and a return of 950 counts as fully returned
        // while 100 counts as partly returned. A payment of 800 plus 200 settled by return covers
        // 1,000. A Paid bill with only 300 drops to PartiallyPaid, and a PartiallyPaid one with
        // nothing drops to Confirmed. Draft and Cancelled keep their status.
        var bill = new Purchase
        {
            Status = from, GrandTotal = 1000, FreightTotal = 50,
            PaidAmount = paid, ReturnSettled = returnSettled, ReturnedTotal = returned,
        };
        bill.RecomputeStatus();
        Assert.Equal(expected, bill.Status);
    }

    [Theory]
    [InlineData(SubscriptionStatus.Trialing, 0, true)]
    [InlineData(SubscriptionStatus.Trialing, 1, false)]
    [InlineData(SubscriptionStatus.Active, 0, true)]
    [InlineData(SubscriptionStatus.Active, 1, false)]
    [InlineData(SubscriptionStatus.PendingPayment, 0, false)]
    public void Access_ends_after_the_trial_or_paid_period(SubscriptionStatus status, int secondsPastEnd, bool access)
    {
        var end = new DateTimeOffset(2026, 1, 31, 12, 0, 0, TimeSpan.Zero);
        var sub = new Subscription
        {
            Status = status, TrialEndUtc = end, CurrentPeriodEndUtc = end, ProvisionalUntilUtc = end,
        };
        // Access holds at the exact end instant and ends one second past it. PendingPayment has no
        // access even at the end and is the only status reported as provisional.
        var now = end.AddSeconds(secondsPastEnd);
        Assert.Equal(access, sub.HasAccessAt(now));
        Assert.Equal(status == SubscriptionStatus.PendingPayment, sub.IsProvisionalAt(now));
    }

    [Fact]
    public void Billing_cycle_arithmetic_clamps_bonus_and_month_ends()
    {
        // The bonus of 20 months is above the cap, so BonusMonths returns MaxBonusMonths. The plan
        // sets only monthly and yearly prices, and quarterly is not offered.
        var plan = new Plan { PriceMonthly = 100, PriceYearly = 1200, BonusMonthsYearly = 20 };

        Assert.Equal(BillingCycles.MaxBonusMonths, BillingCycles.BonusMonths(plan, BillingCycle.Yearly));
        Assert.False(BillingCycles.IsOffered(plan, BillingCycle.Quarterly));
        // (1200 - 240) spread over 12 + 12 covered months.
        Assert.Equal(40m, BillingCycles.MonthlyValue(plan, BillingCycle.Yearly, 240, 12));
        var jan31 = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
        // A month from 31 January ends on 28 February, as 2026 has no 29 February.
        Assert.Equal(new DateTimeOffset(2026, 2, 28, 0, 0, 0, TimeSpan.Zero), BillingCycles.PeriodEnd(jan31, BillingCycle.Monthly));
    }
}
